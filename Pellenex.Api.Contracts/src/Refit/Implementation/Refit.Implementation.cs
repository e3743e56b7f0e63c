/*
 * Connects IPellenexApi to Refit's request machinery. Initialize runs at module load and registers
 * a factory, and that factory builds a PellenexApiContractsIPellenexApi around the HttpClient and
 * IRequestBuilder it is handed. Every method of that class follows one path. It asks the builder
 * for a delegate keyed by its own name string and a Type[] of its parameter types, then calls that
 * delegate with the stored client and an object[] of its arguments in declared order. It casts the
 * object result to the exact Task type it returns and awaits it. The class keeps no state beyond
 * the two references set in its constructor, so on this side no call depends on an earlier one and
 * construction is the only required first step.
 */
namespace Refit.Implementation
{
    /// <summary>
    /// Holds the Refit implementation of IPellenexApi. Every member below hands its arguments to
    /// Refit's request builder, so the HTTP verb, route, query and body layout all come from the
    /// attributes on IPellenexApi. Nothing in this file decides them.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::Pellenex.Api.ContractsRefitInternalGenerated.Preserve]
    [global::System.Reflection.Obfuscation(Exclude=true)]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal static class Generated
    {
        
        /// <summary>
        /// A module initializer runs once, when this module is first loaded. It registers the
        /// implementation with Refit 16, which no longer finds it by this class's name.
        /// DynamicDependency roots every member of Generated, so trimming cannot remove it.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        [global::System.Diagnostics.CodeAnalysis.DynamicDependency(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All, typeof(Generated))]
        public static void Initialize() { global::Refit.RestService.RegisterGeneratedFactory<global::Pellenex.Api.Contracts.IPellenexApi>((client, builder) => new PellenexApiContractsIPellenexApi(client, builder)); }
        /// <summary>
        /// Implements every IPellenexApi member twice, once as a public method and once as an
        /// explicit interface member. Calls made through the interface always bind to the explicit
        /// members. Each pair must pass the same method name, Type[] and argument order, so an edit
        /// to one copy has to be repeated in the other.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::Pellenex.Api.ContractsRefitInternalGenerated.Preserve]
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private class PellenexApiContractsIPellenexApi
            : global::Pellenex.Api.Contracts.IPellenexApi
        {
            /// <summary>
            /// Every call shares this builder. BuildRestResultFuncForMethod finds the interface
            /// method from the name string and the Type[] it is given. If no IPellenexApi member
            /// matches both, Refit throws before any request is sent.
            /// </summary>
            private readonly global::Refit.IRequestBuilder requestBuilder;
            /// <summary>
            /// All requests go through this client, so its BaseAddress, default headers and Timeout
            /// apply to every endpoint. This class never disposes it; whoever built the client
            /// keeps ownership and decides its lifetime.
            /// </summary>
            public global::System.Net.Http.HttpClient Client { get; }
            /// <summary>
            /// Both arguments are stored as given, with no null check. A null client or builder is
            /// not caught here and only fails on the first call that uses it.
            /// </summary>
            public PellenexApiContractsIPellenexApi(
                global::System.Net.Http.HttpClient client,
                global::Refit.IRequestBuilder requestBuilder)
            {
                // Client is a get-only auto-property, so this constructor is the only place it can
                // be assigned. Every method reads it on each call and passes it to the delegate as
                // the first argument, so one instance serves this object's whole lifetime.
                this.Client = client;
                // requestBuilder is readonly and is asked for its delegate again on every call.
                // This class caches no delegate of its own, so each request repeats the name and
                // Type[] lookup through the builder.
                this.requestBuilder = requestBuilder;
            }public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AuthResponse> PinLoginAsync(
                global::Pellenex.Api.Contracts.Dto.PinLoginRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // The trailing null tells Refit the method has no generic type arguments. The
                // delegate returns object, so the cast must name the interface's return type
                // exactly; Task<AuthResponse> cast to any other Task type throws
                // InvalidCastException at run time.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AuthResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PinLoginAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.PinLoginRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// userId comes before req in the signature, in the Type[] and in the object[]. Refit
            /// binds object[] entries to interface parameters by position, so all three orders must
            /// agree.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AuthResponse> PinVerifyAsync(
                global::System.Guid userId,
                global::Pellenex.Api.Contracts.Dto.PinLoginRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // The ! only silences the nullable warning on the delegate's result. If the
                // delegate ever returned null, the cast would give a null Task and the await would
                // throw NullReferenceException. ConfigureAwait(false) keeps this continuation off
                // the caller's SynchronizationContext, which avoids a deadlock when a UI thread
                // blocks on the task.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AuthResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PinVerifyAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.PinLoginRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { userId, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The body must cast to Task&lt;IReadOnlyList&lt;UserSummaryResponse&gt;&gt; exactly.
            /// Task&lt;T&gt; is a class and has no variance, so a task typed as
            /// Task&lt;List&lt;UserSummaryResponse&gt;&gt; would not convert, even though List
            /// implements IReadOnlyList.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.UserSummaryResponse>> AuthUsersAsync(
                global::System.Threading.CancellationToken ct)
            {
                // With only the CancellationToken in the Type[], the lookup matches a member that
                // takes nothing else. Refit feeds the token to the send rather than into the
                // request, so cancelling aborts the HTTP exchange and surfaces as
                // OperationCanceledException.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.UserSummaryResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "AuthUsersAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Because the method is async, every failure inside it becomes a faulted Task instead
            /// of an exception at the call site, including a failed name lookup or a bad cast. A
            /// caller that starts the call and never awaits the result never observes those errors.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.BranchSummary>> GetBranchesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // An empty JSON array deserializes to an empty list. A JSON null body would reach
                // the caller as a null list, because nothing here checks the deserialized value.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.BranchSummary>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "GetBranchesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: BakkalCheckoutAsync(r, ct) asks for the delegate keyed by
            /// "BakkalCheckoutAsync" with [BakkalCheckoutRequest, CancellationToken], invokes it as
            /// (Client, [r, ct]) and awaits the Task&lt;CheckoutResponse&gt; it returns. r enters
            /// the object[] as the same reference the caller holds, and no copy is made here.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CheckoutResponse> BakkalCheckoutAsync(
                global::Pellenex.Api.Contracts.Dto.BakkalCheckoutRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Under Refit's default settings a non-success status raises ApiException, so a
                // failed BakkalCheckoutAsync does not return a CheckoutResponse. Callers must
                // catch the exception rather than test the result for failure.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CheckoutResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "BakkalCheckoutAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.BakkalCheckoutRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// C# evaluates the delegate lookup before it builds the object[] passed to that
            /// delegate. If the name and Type[] match no member, the exception comes before req is
            /// placed in an array and before anything is sent.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AddItemsResponse> RestoranAddItemsAsync(
                global::Pellenex.Api.Contracts.Dto.RestoranAddItemsRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Cancelling ct after the request has left only abandons the wait. It cannot
                // withdraw anything the server already applied, so a cancelled call does not prove
                // that no items were added.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AddItemsResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranAddItemsAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.RestoranAddItemsRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The object[] is read by index. saleId is boxed to a Guid at index 0, req sits at
            /// index 1 and the boxed token at index 2, lining up one for one with Guid,
            /// SettlePaymentsRequest and CancellationToken in the Type[].
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ClosePaymentResultDto> RestoranClosePaymentAsync(
                global::System.Guid saleId,
                global::Pellenex.Api.Contracts.Dto.SettlePaymentsRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // The compiler does not check the name string. If the interface member is renamed
                // and this string is not, the method still builds but fails the lookup the first
                // time it is called.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ClosePaymentResultDto>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranClosePaymentAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.SettlePaymentsRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The cast here is to the non-generic Task. Every Task&lt;T&gt; derives from Task, so
            /// this cast accepts a task of any result type and fails only if the delegate returns
            /// something that is not a Task at all. Any result value that task carries is ignored.
            /// </summary>
            public async global::System.Threading.Tasks.Task RestoranRequestBillAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // This returns a plain Task, so no response body is read into a value. Normal
                // completion is the only sign of success; any non-success status arrives as an
                // exception from the await.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranRequestBillAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The lookup key is ("RestoranMoveAsync", [Guid, MoveSaleRequest, CancellationToken]).
            /// RestoranMergeAsync below has the same first and last entries and differs only in its
            /// name and in the request type in the middle.
            /// </summary>
            public async global::System.Threading.Tasks.Task RestoranMoveAsync(
                global::System.Guid saleId,
                global::Pellenex.Api.Contracts.Dto.MoveSaleRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // No value comes back from a move. A caller that needs the sale's new state must
                // fetch it with a separate call, and that state can already have changed again by
                // then.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranMoveAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.MoveSaleRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: RestoranMergeAsync(s, m, ct) builds the object[] [boxed s, m, boxed ct]
            /// against the Type[] [Guid, MergeSalesRequest, CancellationToken]. The delegate
            /// receives Client plus that array and returns the Task that the await completes.
            /// </summary>
            public async global::System.Threading.Tasks.Task RestoranMergeAsync(
                global::System.Guid saleId,
                global::Pellenex.Api.Contracts.Dto.MergeSalesRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Refit binds by position, not by parameter name, so saleId must stay first and
                // req second in the object[]. Both still have to match the declared order in the
                // Type[].
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranMergeAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.MergeSalesRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The await hands back whatever list object the delegate's task produced, without
            /// copying or wrapping it. IReadOnlyList exposes no add or remove members, but this
            /// method does nothing to freeze the underlying collection.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Sales.Sale>> SalesOpenTablesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Returns domain Sale objects deserialized straight from the response body. A
                // change to how Sale serializes, on either side, changes what this call produces
                // without any compile error here.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Sales.Sale>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesOpenTablesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Returns a single Sale rather than a list, so the cast names Task&lt;Sale&gt;. With
            /// tableId = g, the delegate gets [boxed g, boxed ct] under the key
            /// ("SalesByTableOpenAsync", [Guid, CancellationToken]).
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale> SalesByTableOpenAsync(
                global::System.Guid tableId,
                global::System.Threading.CancellationToken ct)
            {
                // tableId is boxed into the object[]. Guid is a value type, so this element is
                // never null, unlike the Guid? arguments passed elsewhere in this client.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesByTableOpenAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { tableId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Several members share this one-entry Type[], so a wrong but existing name string in
            /// this body would not fail the lookup. It would send that other member's request
            /// instead.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Application.Abstractions.Repositories.OpenTableSummary>> SalesTableSummariesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // The element type OpenTableSummary sits in Application.Abstractions.Repositories
                // rather than in the contract DTOs. The content serializer handles it the same way
                // as any DTO.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Application.Abstractions.Repositories.OpenTableSummary>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesTableSummariesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The Type[] holds typeof(string) whatever number contains, because it records
            /// declared parameter types, not the runtime types of the arguments. A null number
            /// therefore still finds the member.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale> SalesByNumberAsync(
                string number,
                global::System.Threading.CancellationToken ct)
            {
                // number is a string, so a null is accepted and stored in the object[] as null.
                // How Refit places that null depends on whether the interface binds it to the
                // route or to the query.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesByNumberAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { number, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Takes the same input as SalesByNumberAsync but returns a different type:
            /// RefundableSaleResponse from the Dto namespace, where that member returns the domain
            /// Sale. The cast here must name Task&lt;RefundableSaleResponse&gt;.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.RefundableSaleResponse> GetRefundableSaleAsync(
                string number,
                global::System.Threading.CancellationToken ct)
            {
                // This member has the same (string, CancellationToken) type list as
                // SalesByNumberAsync. Only the name string tells the two lookups apart, so copying
                // one as a template for the other must update the name.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.RefundableSaleResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "GetRefundableSaleAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { number, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: CreateRefundAsync(s, r, ct) keys the lookup on [Guid, CreateRefundRequest,
            /// CancellationToken], passes [boxed s, r, boxed ct] and awaits the deserialized
            /// RefundResponse.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.RefundResponse> CreateRefundAsync(
                global::System.Guid saleId,
                global::Pellenex.Api.Contracts.Dto.CreateRefundRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // For a write like this, an HttpClient.Timeout and a caller cancellation both
                // surface as TaskCanceledException. Only ct.IsCancellationRequested tells which
                // one happened, and neither tells whether the refund was recorded.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.RefundResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CreateRefundAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.CreateRefundRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Every call allocates a new Type[] and a new object[] and repeats the builder lookup.
            /// Nothing is cached on this side, so frequent calls such as repeated sale reads pay
            /// that cost each time.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale> SalesByIdAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // The (Guid, CancellationToken) type list is shared with SalesItemsAsync,
                // SalesReceiptAsync and several others. In those lookups the name string is the
                // only key that differs.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesByIdAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Returns SaleItem elements for the given saleId. The Guid goes first and the token
            /// last, in both the Type[] and the object[], matching the member's declared parameter
            /// order.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Sales.SaleItem>> SalesItemsAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // The items come back in their own request, separate from SalesByIdAsync. If the
                // sale changes between the two calls, the list and the sale can describe different
                // moments.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Sales.SaleItem>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesItemsAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The result is cast to Task&lt;SaleReceipt&gt;. Because this is a return await, an
            /// exception from the request reaches the awaiting caller as itself, not wrapped in an
            /// AggregateException.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Application.Services.Sales.SaleReceipt> SalesReceiptAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // The result type SaleReceipt comes from Application.Services.Sales, not from the
                // Dto namespace. The same serializer reads it as reads the contract types.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Application.Services.Sales.SaleReceipt>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesReceiptAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("SalesIssueDocumentsAsync", [Guid, CancellationToken]). The
            /// SaleDocumentResult it yields is another type from outside the Dto namespace, from
            /// Application.Services.Documents.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Application.Services.Documents.SaleDocumentResult> SalesIssueDocumentsAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Nothing here guards against repeats. Calling this twice for one saleId sends two
                // requests, and what a second issue does is decided by the server.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Application.Services.Documents.SaleDocumentResult>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesIssueDocumentsAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// With saleId = g, the delegate receives [boxed g, boxed ct]. The returned task must
            /// be Task&lt;IReadOnlyList&lt;KitchenTicket&gt;&gt; for the cast to succeed.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.KitchenTicket>> SalesKitchenTicketsAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Returns the same KitchenTicket type as KitchenOpenTicketsAsync. This one takes
                // saleId where that one takes a station string.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.KitchenTicket>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesKitchenTicketsAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// requestId is a plain Guid and nothing here ties it to an earlier call. A Guid
            /// obtained anywhere still finds the member and sends a request.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CommandStatusDto> CommandsByIdAsync(
                global::System.Guid requestId,
                global::System.Threading.CancellationToken ct)
            {
                // Each call is an independent request with its own token, and no state is kept
                // between calls. Polling this in a loop sends one full request per iteration.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CommandStatusDto>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CommandsByIdAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { requestId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("RestoranSnapshotAsync", [Guid, CancellationToken]), with the result cast
            /// to Task&lt;SaleSnapshotDto&gt;. A caller that needs both this DTO and the domain
            /// Sale must make two calls, each a separate request.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SaleSnapshotDto> RestoranSnapshotAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Takes the same saleId as SalesByIdAsync but returns a contract DTO instead of
                // the domain Sale. The two results are deserialized into unrelated types.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SaleSnapshotDto>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranSnapshotAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: KitchenIssueTicketAsync(q, ct) passes [q, boxed ct] and awaits
            /// Task&lt;IssueTicketResponse&gt;. q is the only caller data sent, so everything the
            /// request needs must be set on it before the call.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IssueTicketResponse> KitchenIssueTicketAsync(
                global::Pellenex.Api.Contracts.Dto.IssueTicketRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // No route id is passed separately. Everything the call needs travels inside
                // IssueTicketRequest, so the Type[] has only two entries.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IssueTicketResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenIssueTicketAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.IssueTicketRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The object[] order itemId, req, ct follows the Type[] order Guid,
            /// UpdateItemStatusRequest, CancellationToken. The method returns a bare Task, so the
            /// non-generic cast does not reject a result of any type.
            /// </summary>
            public async global::System.Threading.Tasks.Task KitchenUpdateItemStatusAsync(
                global::System.Guid itemId,
                global::Pellenex.Api.Contracts.Dto.UpdateItemStatusRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // itemId here and the ticketId in the neighbouring kitchen calls are both Guid.
                // Passing one where the other belongs compiles and passes the lookup, and only the
                // server can reject it.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenUpdateItemStatusAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateItemStatusRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { itemId, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("KitchenMarkTicketServedAsync", [Guid, CancellationToken]).
            /// KitchenTicketItemsAsync below has the same list, so the name string alone separates
            /// these two lookups.
            /// </summary>
            public async global::System.Threading.Tasks.Task KitchenMarkTicketServedAsync(
                global::System.Guid ticketId,
                global::System.Threading.CancellationToken ct)
            {
                // No value comes back. The completed Task is the only acknowledgement that the
                // ticket was marked.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenMarkTicketServedAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ticketId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// CatalogProductBySkuAsync, CatalogProductByPluAsync and CustomerByPhoneAsync have the
            /// same (string, CancellationToken) Type[]. The name string is the only thing that
            /// sends station to this member rather than to one of those.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.KitchenSnapshotResponse> KitchenOpenTicketsAsync(
                string station,
                global::System.Threading.CancellationToken ct)
            {
                // station is forwarded as is, with no check. A null or empty value goes out
                // unchanged.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.KitchenSnapshotResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenOpenTicketsAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { station, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.KitchenTicketItem>> KitchenTicketItemsAsync(
                global::System.Guid ticketId,
                global::System.Threading.CancellationToken ct)
            {
                // Trace: with ticketId = t, the delegate gets [boxed t, boxed ct]. Its task is
                // cast to Task<IReadOnlyList<KitchenTicketItem>> and awaited, and the awaited list
                // is what the caller receives.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.KitchenTicketItem>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenTicketItemsAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ticketId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Worked case: categoryId = null and panelId = p give the object[] [null, boxed p,
            /// boxed ct]. Boxing a Guid? with no value yields null, and boxing one with a value
            /// yields a plain boxed Guid, so the delegate sees null or a Guid, never a boxed
            /// Nullable.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Application.Abstractions.Repositories.ProductListItem>> CatalogProductsAsync(
                global::System.Guid? categoryId,
                global::System.Guid? panelId,
                global::System.Threading.CancellationToken ct)
            {
                // categoryId and panelId are both Guid?, so the Type[] cannot catch a swap in the
                // object[]. A swap would still compile, find the method and send each id in the
                // other's place. Either element may be null.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Application.Abstractions.Repositories.ProductListItem>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogProductsAsync",
                    new global::System.Type[] { typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { categoryId, panelId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The result is a single ProductListItem, the same element type that
            /// CatalogProductsAsync returns in a list. A caller can therefore handle both results
            /// with one mapping.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Application.Abstractions.Repositories.ProductListItem> CatalogProductBySkuAsync(
                string sku,
                global::System.Threading.CancellationToken ct)
            {
                // sku is passed exactly as received. Nothing here trims or normalises it, so any
                // clean-up of a scanned or typed code must happen before the call.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Application.Abstractions.Repositories.ProductListItem>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogProductBySkuAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { sku, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// CatalogProductBySkuAsync yields a ProductListItem, but this member yields the domain
            /// Product. The two casts differ even though both lookups use [string,
            /// CancellationToken].
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Catalog.Product> CatalogProductByPluAsync(
                string plu,
                global::System.Threading.CancellationToken ct)
            {
                // Shares its type list with CatalogProductBySkuAsync. The name string alone
                // selects this member, so the two must not be swapped when copying.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Catalog.Product>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogProductByPluAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { plu, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("CatalogCategoriesAsync", [CancellationToken]), with the result cast to
            /// Task&lt;IReadOnlyList&lt;Category&gt;&gt; from Domain.Catalog.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Category>> CatalogCategoriesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // The token-only list calls (categories, units, taxes, tables) all have a Type[]
                // holding just CancellationToken. The name string is the entire lookup key for
                // each.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Category>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogCategoriesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Unit>> CatalogUnitsAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Trace: the object[] is just [boxed ct]. The delegate's task is cast to
                // Task<IReadOnlyList<Unit>>, where Unit is Pellenex.Domain.Catalog.Unit, and then
                // awaited.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Unit>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogUnitsAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Tax>> CatalogTaxesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Has the same single-entry lookup shape as the units call. Only the name string
                // "CatalogTaxesAsync" and the Tax element type in the cast differ.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Tax>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogTaxesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Table here is Pellenex.Domain.Kitchen.Table, even though this call sits among the
            /// catalog lookups.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.Table>> CatalogTablesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Returns the Domain.Kitchen.Table entity. TablesManagementAsync further down
                // returns TableManagementResponse, so the two table lists are different types and
                // cannot be mixed.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.Table>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogTablesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("PaymentMethodsListAsync", [CancellationToken]). The list it yields is
            /// cast to Task&lt;IReadOnlyList&lt;PaymentMethodDefinitionResponse&gt;&gt;.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>> PaymentMethodsListAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Returns the same DTO type as the create and update calls for payment methods.
                // One mapping in the caller can therefore serve all three results.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodsListAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: PaymentMethodCreateAsync(c, ct) passes [c, boxed ct] under
            /// [CreatePaymentMethodRequest, CancellationToken] and awaits a single
            /// PaymentMethodDefinitionResponse.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse> PaymentMethodCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreatePaymentMethodRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Unlike most create calls in this client, this one returns the full
                // PaymentMethodDefinitionResponse. The caller therefore gets the server's stored
                // version back instead of only an id.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreatePaymentMethodRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Its Type[] holds only CancellationToken, the same key shape as
            /// PaymentMethodsListAsync, and both return the same list type. Only the name string
            /// tells the two apart.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>> PaymentMethodsEnsureMealCardsAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Takes no payload, only ct, yet returns a list. Calling it again sends another
                // identical request; whether that changes anything is decided by the server.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodsEnsureMealCardsAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: PaymentMethodUpdateAsync(i, u, ct) sends [boxed i, u, boxed ct] under [Guid,
            /// UpdatePaymentMethodRequest, CancellationToken]. The await yields the deserialized
            /// PaymentMethodDefinitionResponse.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse> PaymentMethodUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdatePaymentMethodRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // This is the only update in this client that returns a value; every other update
                // returns a bare Task. Code written generically over updates must not assume a
                // bare Task here.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdatePaymentMethodRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// A bare-Task delete keyed by ("PaymentMethodDeleteAsync", [Guid, CancellationToken]).
            /// The id is boxed into the object[], and nothing from the response is handed back.
            /// </summary>
            public async global::System.Threading.Tasks.Task PaymentMethodDeleteAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Success means only that no exception was thrown. Under Refit's default settings
                // a not-found status throws ApiException like any other failure, so callers cannot
                // treat "already gone" as success without catching it.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodDeleteAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: StartStockCountAsync(s, ct) passes [s, boxed ct] and awaits a
            /// StockCountCreatedResponse. This class keeps nothing from that response, so the
            /// caller must carry the id into the later stock-count calls itself.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountCreatedResponse> StartStockCountAsync(
                global::Pellenex.Api.Contracts.Dto.StartStockCountRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Stock counts are driven by a sequence of calls: start here, then get, upsert
                // items, and complete or cancel. Each later call is keyed by a Guid id in the
                // first position.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "StartStockCountAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.StartStockCountRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// A token-only lookup. The result list is cast to
            /// Task&lt;IReadOnlyList&lt;StockCountListResponse&gt;&gt;.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.StockCountListResponse>> ListStockCountsAsync(
                global::System.Threading.CancellationToken ct)
            {
                // List entries use StockCountListResponse, which is a different type from the
                // StockCountDetailResponse returned by GetStockCountAsync. A list entry cannot
                // stand in for the detail.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.StockCountListResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ListStockCountsAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountDetailResponse> GetStockCountAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Trace: GetStockCountAsync(id, ct) passes [boxed id, boxed ct] under [Guid,
                // CancellationToken] and awaits a StockCountDetailResponse. The detail is fetched
                // afresh on every call, and no local copy is kept.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountDetailResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "GetStockCountAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The object[] is [boxed id, req, boxed ct], where id selects the count and req
            /// carries the item, matching Guid then UpsertStockCountItemRequest in the Type[]. The
            /// bare-Task cast means the response yields no value.
            /// </summary>
            public async global::System.Threading.Tasks.Task UpsertStockCountItemAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpsertStockCountItemRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Sending the same item twice sends two requests. Nothing on this side removes
                // duplicates, so retry behaviour depends on the server's upsert.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UpsertStockCountItemAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpsertStockCountItemRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("CompleteStockCountAsync", [Guid, CancellationToken]), the same list as
            /// CancelStockCountAsync. A name swap between these two would still find a member and
            /// send the other operation's request.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountResultResponse> CompleteStockCountAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Completing returns a StockCountResultResponse. Cancelling, below, returns a bare
                // Task, so only completion yields a result the caller can read.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountResultResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CompleteStockCountAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Shares its key shape with CompleteStockCountAsync but casts to the non-generic Task,
            /// so it accepts whatever task the delegate returns.
            /// </summary>
            public async global::System.Threading.Tasks.Task CancelStockCountAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // A cancelled count gives no value back. The caller learns the outcome only from
                // whether the await throws.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CancelStockCountAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Worked case: branchId = null gives [null, boxed ct], and branchId = b gives [boxed
            /// Guid b, boxed ct]. Either way the Type[] stays [Nullable&lt;Guid&gt;,
            /// CancellationToken], since it is built from declared types only.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.LowStockResponse>> ReportsLowStockAsync(
                global::System.Guid? branchId,
                global::System.Threading.CancellationToken ct)
            {
                // The Type[] records Nullable<Guid>, which must match the interface exactly; a
                // plain Guid there would not match and the lookup would fail. A null branchId is
                // boxed into the object[] as null.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.LowStockResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsLowStockAsync",
                    new global::System.Type[] { typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { branchId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("CustomersListAsync", [CancellationToken]). The domain Customer list is
            /// cast to Task&lt;IReadOnlyList&lt;Customer&gt;&gt;.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Parties.Customer>> CustomersListAsync(
                global::System.Threading.CancellationToken ct)
            {
                // The whole customer list comes back in a single response. No paging or filter
                // argument is passed, so the response size grows with the number of customers.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Parties.Customer>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomersListAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer> CustomerByIdAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Trace: CustomerByIdAsync(id, ct) passes [boxed id, boxed ct] and awaits a single
                // domain Customer. Many members share its (Guid, CancellationToken) key, so the
                // name string does the selecting.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomerByIdAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The lookup key is ("CustomerByPhoneAsync", [string, CancellationToken]). A null
            /// phone is placed in the object[] as null, while the Type[] still records
            /// typeof(string).
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer> CustomerByPhoneAsync(
                string phone,
                global::System.Threading.CancellationToken ct)
            {
                // phone is forwarded verbatim. Spacing and prefix differences are not smoothed out
                // here, so two spellings of one number are two different lookups.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomerByPhoneAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { phone, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: CustomersCreateAsync(c, ct) passes [c, boxed ct] and awaits the domain
            /// Customer read from the response. It is the only customer write here that hands an
            /// entity back.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer> CustomersCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateCustomerRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Create returns the domain Customer, while CustomersUpdateAsync returns nothing.
                // After an update, a caller needing fresh data must read the customer again.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomersCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateCustomerRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task CustomersUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateCustomerRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // A bare-Task update: [boxed id, req, boxed ct] under [Guid,
                // UpdateCustomerRequest, CancellationToken]. Completing without an exception is
                // all the caller learns.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomersUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateCustomerRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: CustomerPaymentAsync(id, p, ct) sends [boxed id, p, boxed ct] and awaits a
            /// CustomerPaymentCreatedResponse. Nothing here adds a key or marker that would let a
            /// repeat be recognised as the same payment.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CustomerPaymentCreatedResponse> CustomerPaymentAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.CustomerPaymentRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // A payment is a write. If the await throws after the request has left, the server
                // may still have recorded it, so retrying blindly can record the payment twice.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CustomerPaymentCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomerPaymentAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.CustomerPaymentRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Worked case: CustomerStatementAsync(g, f, t, z, ct) builds [boxed g, f, t, z, boxed
            /// ct] against [Guid, string, string, string, CancellationToken]. Only the first entry
            /// has a type of its own, so it is the only argument the types protect.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CustomerStatementResponse> CustomerStatementAsync(
                global::System.Guid id,
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // from, to and tz are three strings. Swapping any of them in the object[] compiles
                // and passes the lookup, and the values go out exactly as the caller formatted
                // them.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CustomerStatementResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomerStatementAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Parties.Supplier>> SuppliersListAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Keyed by ("SuppliersListAsync", [CancellationToken]). The domain Supplier list
                // is cast to Task<IReadOnlyList<Supplier>>.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Parties.Supplier>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SuppliersListAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: SupplierCreateAsync(c, ct) passes [c, boxed ct] under [CreateSupplierRequest,
            /// CancellationToken] and awaits a domain Supplier.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Supplier> SupplierCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateSupplierRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Create returns the domain Supplier, while SupplierUpdateAsync below returns a
                // bare Task. Only creation hands back the stored entity.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Supplier>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SupplierCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateSupplierRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task SupplierUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateSupplierRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // A bare-Task update keyed by [Guid, UpdateSupplierRequest, CancellationToken].
                // The object[] is [boxed id, req, boxed ct], and no response value is read into a
                // result.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SupplierUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateSupplierRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: SupplierPayAsync(id, p, ct) passes [boxed id, p, boxed ct] under [Guid,
            /// SupplierPaymentRequest, CancellationToken] and awaits a
            /// SupplierPaymentCreatedResponse.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SupplierPaymentCreatedResponse> SupplierPayAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.SupplierPaymentRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Carries the same double-recording risk as CustomerPaymentAsync. A thrown
                // exception does not prove that the server did not record the payment.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SupplierPaymentCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SupplierPayAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.SupplierPaymentRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Worked case: from = a DateOnly d with to = null and supplierId = null gives [boxed
            /// DateOnly d, null, null, boxed ct]. A Nullable with a value boxes to its underlying
            /// DateOnly or Guid, and one without a value boxes to null.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceListResponse>> PurchaseInvoicesListAsync(
                global::System.DateOnly? from,
                global::System.DateOnly? to,
                global::System.Guid? supplierId,
                global::System.Threading.CancellationToken ct)
            {
                // Here from and to are DateOnly? instead of the strings used for ranges elsewhere
                // in this client. Their text form in the request is set by Refit's URL formatting,
                // not by the caller. The two share a type, so a swap passes the lookup.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceListResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PurchaseInvoicesListAsync",
                    new global::System.Type[] { typeof(global::System.Nullable<global::System.DateOnly>), typeof(global::System.Nullable<global::System.DateOnly>), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, supplierId, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceDetailResponse> PurchaseInvoiceByIdAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Trace: PurchaseInvoiceByIdAsync(id, ct) passes [boxed id, boxed ct] and awaits a
                // PurchaseInvoiceDetailResponse, the fuller type that the create call does not
                // return.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceDetailResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PurchaseInvoiceByIdAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by [CreatePurchaseInvoiceRequest, CancellationToken], with the object[] [req,
            /// boxed ct].
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceCreatedResponse> PurchaseInvoiceCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreatePurchaseInvoiceRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Returns PurchaseInvoiceCreatedResponse, not the detail type from
                // PurchaseInvoiceByIdAsync. Reading the full invoice back takes a second call.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PurchaseInvoiceCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreatePurchaseInvoiceRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.IncomeExpenseTypeResponse>> IncomeExpenseTypesListAsync(
                global::System.Threading.CancellationToken ct)
            {
                // A token-only list keyed by ("IncomeExpenseTypesListAsync", [CancellationToken]).
                // Its elements are IncomeExpenseTypeResponse, the same type the create call below
                // returns singly.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.IncomeExpenseTypeResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseTypesListAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: IncomeExpenseTypeCreateAsync(c, ct) passes [c, boxed ct] and awaits one
            /// IncomeExpenseTypeResponse.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseTypeResponse> IncomeExpenseTypeCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateIncomeExpenseTypeRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Create returns the type record, while IncomeExpenseTypeUpdateAsync returns a
                // bare Task.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseTypeResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseTypeCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateIncomeExpenseTypeRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task IncomeExpenseTypeUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateIncomeExpenseTypeRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // A bare-Task update: [boxed id, req, boxed ct] under [Guid,
                // UpdateIncomeExpenseTypeRequest, CancellationToken].
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseTypeUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateIncomeExpenseTypeRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Worked case: IncomeExpenseEntriesListAsync(null, null, k, null, ct) yields [null,
            /// null, k, null, boxed ct]. Each null keeps its slot, so the position of k, not its
            /// name, decides which filter it fills.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseEntriesResponse> IncomeExpenseEntriesListAsync(
                string from,
                string to,
                string kind,
                string typeId,
                global::System.Threading.CancellationToken ct)
            {
                // All four filters are strings, including typeId. A Guid id must be turned into
                // text by the caller, and any order mix-up among the four passes both the compiler
                // and the lookup.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseEntriesResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseEntriesListAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, kind, typeId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: IncomeExpenseEntryCreateAsync(e, ct) passes [e, boxed ct] under
            /// [CreateIncomeExpenseEntryRequest, CancellationToken] and awaits an
            /// IncomeExpenseEntryCreatedResponse.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseEntryCreatedResponse> IncomeExpenseEntryCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateIncomeExpenseEntryRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Entry creation is a write with no built-in retry guard. A repeat after an
                // exception can create a second entry.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseEntryCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseEntryCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateIncomeExpenseEntryRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task IncomeExpenseEntryDeleteAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // A bare-Task delete keyed by [Guid, CancellationToken]. The object[] is [boxed
                // id, boxed ct], and the await is the only sign of the outcome.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseEntryDeleteAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: CashOpenShiftAsync(o, ct) passes [o, boxed ct] and awaits an
            /// OpenShiftResponse. Nothing here records the opened shift, so later calls need the
            /// caller to supply sessionId.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.OpenShiftResponse> CashOpenShiftAsync(
                global::Pellenex.Api.Contracts.Dto.OpenShiftRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Opening a shift returns OpenShiftResponse. The close, summary and current-shift
                // calls below all return ShiftSummaryResponse instead.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.OpenShiftResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashOpenShiftAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.OpenShiftRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Worked case: CashCloseShiftAsync(s, c, ct) gives [boxed s, c, boxed ct] against
            /// [Guid, CloseShiftRequest, CancellationToken]. sessionId is a plain Guid, so any Guid
            /// passes the lookup.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse> CashCloseShiftAsync(
                global::System.Guid sessionId,
                global::Pellenex.Api.Contracts.Dto.CloseShiftRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Returns the same ShiftSummaryResponse as CashShiftSummaryAsync. The type alone
                // does not say whether a summary came from a close or a read.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashCloseShiftAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.CloseShiftRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { sessionId, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("CashShiftCloseCheckAsync", [Guid, CancellationToken]) and cast to
            /// Task&lt;ShiftCloseWarningsResponse&gt;. CashShiftSummaryAsync has the same key
            /// shape, so the name string selects between them.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftCloseWarningsResponse> CashShiftCloseCheckAsync(
                global::System.Guid sessionId,
                global::System.Threading.CancellationToken ct)
            {
                // The check and the close are separate requests. State can change between them, so
                // a clean check does not guarantee the close will succeed.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftCloseWarningsResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashShiftCloseCheckAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { sessionId, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse> CashShiftSummaryAsync(
                global::System.Guid sessionId,
                global::System.Threading.CancellationToken ct)
            {
                // Trace: CashShiftSummaryAsync(s, ct) passes [boxed s, boxed ct] and awaits a
                // ShiftSummaryResponse. Each read sends a new request and changes nothing on this
                // side.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashShiftSummaryAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { sessionId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The key is ("CashCurrentShiftAsync", [CancellationToken]) and the object[] is just
            /// [boxed ct]. The call carries no caller data beyond the token.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse> CashCurrentShiftAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Takes no sessionId, only ct. Which shift counts as current is decided entirely
                // by the server.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashCurrentShiftAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Worked case: ReportsDashboardAsync(z, null, ct) gives [z, null, boxed ct]. A null tz
            /// and a null branchId would both appear as null elements, but the Type[] still tells
            /// them apart as string and Nullable&lt;Guid&gt;.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.DashboardResponse> ReportsDashboardAsync(
                string tz,
                global::System.Guid? branchId,
                global::System.Threading.CancellationToken ct)
            {
                // tz is a string and branchId is a Guid?. The Type[] lists them in that order,
                // with Nullable<Guid> for the second.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.DashboardResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsDashboardAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { tz, branchId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: ReportsDailyAsync(d, z, ct) passes [d, z, boxed ct] under [string, string,
            /// CancellationToken] and awaits a DailyReportResponse. Both strings go out as the
            /// caller formatted them.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.DailyReportResponse> ReportsDailyAsync(
                string date,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // date and tz are both strings, so swapping them compiles and passes the lookup.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.DailyReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsDailyAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { date, tz, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: ReportsSalesAsync(f, t, z, ct) builds [f, t, z, boxed ct] and awaits a
            /// SalesReportResponse. f, t and z keep exactly the positions they hold in the
            /// signature.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SalesReportResponse> ReportsSalesAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // The (from, to, tz) string triple is shared by the sales, product, cashier,
                // payment and tax reports. Only the name string separates those five lookups.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SalesReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsSalesAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ProductReportResponse> ReportsProductsAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Same key shape as the sales report, [string, string, string, CancellationToken].
                // Only "ReportsProductsAsync" and the ProductReportResponse cast set this call
                // apart.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ProductReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsProductsAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CashierReportResponse> ReportsCashiersAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Keyed by ("ReportsCashiersAsync", [string, string, string, CancellationToken]).
                // The object[] [from, to, tz, boxed ct] follows declared order, and the result is
                // cast to Task<CashierReportResponse>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CashierReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsCashiersAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentReportResponse> ReportsPaymentsAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Keyed by "ReportsPaymentsAsync" with the shared three-string list and cast to
                // Task<PaymentReportResponse>. Pasting another report's name here would still find
                // a member and send that report's request.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsPaymentsAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.TaxReportResponse> ReportsTaxAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Keyed by "ReportsTaxAsync" with the shared three-string list. The await yields a
                // TaxReportResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.TaxReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsTaxAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Worked case: ReportsStockMovementsAsync(f, t, z, p, null, ct) yields [f, t, z, boxed
            /// p, null, boxed ct], six entries lined up with the six in the Type[]. A product
            /// filter with no branch filter is expressed only by the null in the fifth slot.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockMovementReportResponse> ReportsStockMovementsAsync(
                string from,
                string to,
                string tz,
                global::System.Guid? productId,
                global::System.Guid? branchId,
                global::System.Threading.CancellationToken ct)
            {
                // This is the longest type list in the client, with six entries. productId and
                // branchId are both Guid?, so a swap between them compiles, finds the method and
                // sends each id in the other's place.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockMovementReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsStockMovementsAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, productId, branchId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("UsersManagementAsync", [CancellationToken]). The list is cast to
            /// Task&lt;IReadOnlyList&lt;UserManagementResponse&gt;&gt;.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.UserManagementResponse>> UsersManagementAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Returns UserManagementResponse, a different type from the UserSummaryResponse
                // list returned by AuthUsersAsync. The two user lists are not interchangeable.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.UserManagementResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UsersManagementAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: UserCreateAsync(c, ct) passes [c, boxed ct] under [CreateUserRequest,
            /// CancellationToken] and awaits a UserUpsertedResponse.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.UserUpsertedResponse> UserCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateUserRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Returns UserUpsertedResponse, while UserUpdateAsync returns a bare Task. Only
                // creation yields a value.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.UserUpsertedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UserCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateUserRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task UserUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateUserRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // A bare-Task update: [boxed id, req, boxed ct] under [Guid, UpdateUserRequest,
                // CancellationToken]. Success is only the absence of an exception.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UserUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateUserRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: UserResetPinAsync(id, r, ct) passes [boxed id, r, boxed ct]. The bare-Task
            /// cast means no response value reaches the caller.
            /// </summary>
            public async global::System.Threading.Tasks.Task UserResetPinAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.ResetUserPinRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Uses the same (Guid, request, token) shape as UserUpdateAsync but with a
                // different request type. The type lookup cannot confuse the two.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UserResetPinAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.ResetUserPinRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Keyed by ("UserDeleteAsync", [Guid, CancellationToken]), the same shape as the other
            /// deletes. Only the name string routes the id to user deletion.
            /// </summary>
            public async global::System.Threading.Tasks.Task UserDeleteAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // No value comes back from a delete. Under default settings, any non-success
                // status, including not-found, throws ApiException.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UserDeleteAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.TableManagementResponse>> TablesManagementAsync(
                global::System.Threading.CancellationToken ct)
            {
                // A token-only list keyed by ("TablesManagementAsync", [CancellationToken]) and
                // cast to Task<IReadOnlyList<TableManagementResponse>>.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.TableManagementResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TablesManagementAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: TableCreateAsync(c, ct) passes [c, boxed ct] and awaits a
            /// TableUpsertedResponse.
            /// </summary>
            public async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.TableUpsertedResponse> TableCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateTableRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Create returns TableUpsertedResponse, while TableUpdateAsync returns a bare
                // Task.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.TableUpsertedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TableCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateTableRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task TableUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateTableRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // A bare-Task update: [boxed id, req, boxed ct] under [Guid, UpdateTableRequest,
                // CancellationToken].
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TableUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateTableRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            public async global::System.Threading.Tasks.Task TableDeleteAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Keyed by ("TableDeleteAsync", [Guid, CancellationToken]). UserDeleteAsync,
                // PaymentMethodDeleteAsync and IncomeExpenseEntryDeleteAsync share this list, so a
                // name swap with any of them would still find a member.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TableDeleteAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Trace: TableUpdateLayoutAsync(l, ct) passes [l, boxed ct] under
            /// [UpdateTableLayoutRequest, CancellationToken] and completes without a value.
            /// </summary>
            public async global::System.Threading.Tasks.Task TableUpdateLayoutAsync(
                global::Pellenex.Api.Contracts.Dto.UpdateTableLayoutRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Takes no id. The whole layout travels in UpdateTableLayoutRequest, so the Type[]
                // has two entries.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TableUpdateLayoutAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.UpdateTableLayoutRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// From here on, every IPellenexApi member is implemented explicitly, and these are the
            /// bodies that run when the client is used through the interface. Each must repeat its
            /// public twin's name string, Type[] and argument order exactly.
            /// </summary>
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AuthResponse> global::Pellenex.Api.Contracts.IPellenexApi.PinLoginAsync(
                global::Pellenex.Api.Contracts.Dto.PinLoginRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Runs when PinLoginAsync is called through IPellenexApi. The key
                // ("PinLoginAsync", [PinLoginRequest, CancellationToken]) and the object[] [req,
                // boxed ct] repeat the public version exactly, and the awaited Task<AuthResponse>
                // is what an interface caller receives.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AuthResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PinLoginAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.PinLoginRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AuthResponse> global::Pellenex.Api.Contracts.IPellenexApi.PinVerifyAsync(
                global::System.Guid userId,
                global::Pellenex.Api.Contracts.Dto.PinLoginRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for PinVerifyAsync: userId in slot 0, req in slot 1 and the token
                // in slot 2, against [Guid, PinLoginRequest, CancellationToken]. PinLoginAsync
                // shares the request type but lacks the leading Guid, so the two keys cannot
                // collide.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AuthResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PinVerifyAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.PinLoginRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { userId, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.UserSummaryResponse>> global::Pellenex.Api.Contracts.IPellenexApi.AuthUsersAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for AuthUsersAsync. The object[] is [boxed ct], and the cast must
                // stay Task<IReadOnlyList<UserSummaryResponse>> to match the interface member's
                // return type.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.UserSummaryResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "AuthUsersAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.BranchSummary>> global::Pellenex.Api.Contracts.IPellenexApi.GetBranchesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for GetBranchesAsync. It uses the same one-entry key as the
                // public version, and the BranchSummary list from the await goes to the caller
                // unchanged.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.BranchSummary>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "GetBranchesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CheckoutResponse> global::Pellenex.Api.Contracts.IPellenexApi.BakkalCheckoutAsync(
                global::Pellenex.Api.Contracts.Dto.BakkalCheckoutRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for BakkalCheckoutAsync: [req, boxed ct] under
                // [BakkalCheckoutRequest, CancellationToken], awaited as Task<CheckoutResponse>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CheckoutResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "BakkalCheckoutAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.BakkalCheckoutRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AddItemsResponse> global::Pellenex.Api.Contracts.IPellenexApi.RestoranAddItemsAsync(
                global::Pellenex.Api.Contracts.Dto.RestoranAddItemsRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for RestoranAddItemsAsync. As in the public version, a failed
                // lookup here faults the returned Task before any argument array is built.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.AddItemsResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranAddItemsAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.RestoranAddItemsRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ClosePaymentResultDto> global::Pellenex.Api.Contracts.IPellenexApi.RestoranClosePaymentAsync(
                global::System.Guid saleId,
                global::Pellenex.Api.Contracts.Dto.SettlePaymentsRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for RestoranClosePaymentAsync: [boxed saleId, req, boxed ct]
                // under [Guid, SettlePaymentsRequest, CancellationToken], cast to
                // Task<ClosePaymentResultDto>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ClosePaymentResultDto>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranClosePaymentAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.SettlePaymentsRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.RestoranRequestBillAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for RestoranRequestBillAsync. The non-generic Task cast accepts
                // any task the delegate returns, and completion is the only result.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranRequestBillAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.RestoranMoveAsync(
                global::System.Guid saleId,
                global::Pellenex.Api.Contracts.Dto.MoveSaleRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for RestoranMoveAsync: [boxed saleId, req, boxed ct], keyed with
                // MoveSaleRequest in the middle slot.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranMoveAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.MoveSaleRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.RestoranMergeAsync(
                global::System.Guid saleId,
                global::Pellenex.Api.Contracts.Dto.MergeSalesRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for RestoranMergeAsync. Apart from the name, only the middle
                // Type[] entry, MergeSalesRequest, separates this key from the move call.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranMergeAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.MergeSalesRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Sales.Sale>> global::Pellenex.Api.Contracts.IPellenexApi.SalesOpenTablesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SalesOpenTablesAsync. The token is the only element of the
                // object[], and the list of domain Sale values comes back as the delegate produced
                // it.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Sales.Sale>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesOpenTablesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale> global::Pellenex.Api.Contracts.IPellenexApi.SalesByTableOpenAsync(
                global::System.Guid tableId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SalesByTableOpenAsync: [boxed tableId, boxed ct], awaited as
                // a single Sale.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesByTableOpenAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { tableId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Application.Abstractions.Repositories.OpenTableSummary>> global::Pellenex.Api.Contracts.IPellenexApi.SalesTableSummariesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SalesTableSummariesAsync, cast to
                // Task<IReadOnlyList<OpenTableSummary>> under the one-entry [CancellationToken]
                // key.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Application.Abstractions.Repositories.OpenTableSummary>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesTableSummariesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale> global::Pellenex.Api.Contracts.IPellenexApi.SalesByNumberAsync(
                string number,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SalesByNumberAsync. number enters the object[] as given, null
                // included, while the Type[] records string.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesByNumberAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { number, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.RefundableSaleResponse> global::Pellenex.Api.Contracts.IPellenexApi.GetRefundableSaleAsync(
                string number,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for GetRefundableSaleAsync. Its key [string, CancellationToken]
                // equals that of SalesByNumberAsync just above, so apart from the cast the name
                // string is the only difference between the two bodies.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.RefundableSaleResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "GetRefundableSaleAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { number, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.RefundResponse> global::Pellenex.Api.Contracts.IPellenexApi.CreateRefundAsync(
                global::System.Guid saleId,
                global::Pellenex.Api.Contracts.Dto.CreateRefundRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CreateRefundAsync: [boxed saleId, req, boxed ct] under [Guid,
                // CreateRefundRequest, CancellationToken], awaited as Task<RefundResponse>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.RefundResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CreateRefundAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.CreateRefundRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale> global::Pellenex.Api.Contracts.IPellenexApi.SalesByIdAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SalesByIdAsync. With saleId = g, the delegate receives [boxed
                // g, boxed ct] and the result is cast to Task<Sale>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Sales.Sale>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesByIdAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Sales.SaleItem>> global::Pellenex.Api.Contracts.IPellenexApi.SalesItemsAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SalesItemsAsync. It has the same [Guid, CancellationToken]
                // key shape as SalesByIdAsync but casts to Task<IReadOnlyList<SaleItem>>.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Sales.SaleItem>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesItemsAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Application.Services.Sales.SaleReceipt> global::Pellenex.Api.Contracts.IPellenexApi.SalesReceiptAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SalesReceiptAsync, awaited as Task<SaleReceipt>. Like its
                // public twin, it uses a type from outside the Dto namespace.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Application.Services.Sales.SaleReceipt>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesReceiptAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Application.Services.Documents.SaleDocumentResult> global::Pellenex.Api.Contracts.IPellenexApi.SalesIssueDocumentsAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SalesIssueDocumentsAsync. Each interface call sends one
                // request with [boxed saleId, boxed ct] and keeps no memory of earlier calls for
                // the same sale.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Application.Services.Documents.SaleDocumentResult>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesIssueDocumentsAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.KitchenTicket>> global::Pellenex.Api.Contracts.IPellenexApi.SalesKitchenTicketsAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SalesKitchenTicketsAsync, cast to
                // Task<IReadOnlyList<KitchenTicket>> with the saleId in slot 0.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.KitchenTicket>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SalesKitchenTicketsAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CommandStatusDto> global::Pellenex.Api.Contracts.IPellenexApi.CommandsByIdAsync(
                global::System.Guid requestId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CommandsByIdAsync: [boxed requestId, boxed ct] under [Guid,
                // CancellationToken], awaited as Task<CommandStatusDto>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CommandStatusDto>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CommandsByIdAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { requestId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SaleSnapshotDto> global::Pellenex.Api.Contracts.IPellenexApi.RestoranSnapshotAsync(
                global::System.Guid saleId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for RestoranSnapshotAsync. The cast to Task<SaleSnapshotDto> must
                // match the interface's return type exactly.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SaleSnapshotDto>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "RestoranSnapshotAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { saleId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IssueTicketResponse> global::Pellenex.Api.Contracts.IPellenexApi.KitchenIssueTicketAsync(
                global::Pellenex.Api.Contracts.Dto.IssueTicketRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for KitchenIssueTicketAsync: [req, boxed ct] under
                // [IssueTicketRequest, CancellationToken].
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IssueTicketResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenIssueTicketAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.IssueTicketRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.KitchenUpdateItemStatusAsync(
                global::System.Guid itemId,
                global::Pellenex.Api.Contracts.Dto.UpdateItemStatusRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for KitchenUpdateItemStatusAsync: itemId in slot 0 and req in
                // slot 1, matching [Guid, UpdateItemStatusRequest, CancellationToken]. Nothing is
                // read back.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenUpdateItemStatusAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateItemStatusRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { itemId, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.KitchenMarkTicketServedAsync(
                global::System.Guid ticketId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for KitchenMarkTicketServedAsync: [boxed ticketId, boxed ct],
                // completed as a bare Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenMarkTicketServedAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ticketId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.KitchenSnapshotResponse> global::Pellenex.Api.Contracts.IPellenexApi.KitchenOpenTicketsAsync(
                string station,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for KitchenOpenTicketsAsync. station goes into slot 0 unchecked,
                // and the result is cast to Task<KitchenSnapshotResponse>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.KitchenSnapshotResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenOpenTicketsAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { station, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.KitchenTicketItem>> global::Pellenex.Api.Contracts.IPellenexApi.KitchenTicketItemsAsync(
                global::System.Guid ticketId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for KitchenTicketItemsAsync. It has the same key shape as
                // KitchenMarkTicketServedAsync but is cast to a KitchenTicketItem list rather than
                // a bare Task.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.KitchenTicketItem>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "KitchenTicketItemsAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ticketId, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// Through the interface the same risk applies: categoryId and panelId are both Guid?,
            /// so only the object[] order keeps them apart.
            /// </summary>
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Application.Abstractions.Repositories.ProductListItem>> global::Pellenex.Api.Contracts.IPellenexApi.CatalogProductsAsync(
                global::System.Guid? categoryId,
                global::System.Guid? panelId,
                global::System.Threading.CancellationToken ct)
            {
                // A Guid? without a value becomes a null element and one with a value becomes a
                // boxed Guid. For example, (c, null) gives [boxed c, null, boxed ct].
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Application.Abstractions.Repositories.ProductListItem>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogProductsAsync",
                    new global::System.Type[] { typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { categoryId, panelId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Application.Abstractions.Repositories.ProductListItem> global::Pellenex.Api.Contracts.IPellenexApi.CatalogProductBySkuAsync(
                string sku,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CatalogProductBySkuAsync: [sku, boxed ct], awaited as one
                // ProductListItem.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Application.Abstractions.Repositories.ProductListItem>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogProductBySkuAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { sku, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Catalog.Product> global::Pellenex.Api.Contracts.IPellenexApi.CatalogProductByPluAsync(
                string plu,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CatalogProductByPluAsync: [plu, boxed ct], awaited as the
                // domain Product. Its cast differs from CatalogProductBySkuAsync's although the
                // key shapes match.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Catalog.Product>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogProductByPluAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { plu, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Category>> global::Pellenex.Api.Contracts.IPellenexApi.CatalogCategoriesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CatalogCategoriesAsync. The object[] has one element, the
                // boxed token.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Category>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogCategoriesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Unit>> global::Pellenex.Api.Contracts.IPellenexApi.CatalogUnitsAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CatalogUnitsAsync, cast to Task<IReadOnlyList<Unit>> with
                // Unit from Domain.Catalog.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Unit>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogUnitsAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Tax>> global::Pellenex.Api.Contracts.IPellenexApi.CatalogTaxesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CatalogTaxesAsync, cast to Task<IReadOnlyList<Tax>>.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Catalog.Tax>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogTaxesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.Table>> global::Pellenex.Api.Contracts.IPellenexApi.CatalogTablesAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CatalogTablesAsync. The element type is Domain.Kitchen.Table,
                // not the TableManagementResponse of TablesManagementAsync.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Kitchen.Table>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CatalogTablesAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>> global::Pellenex.Api.Contracts.IPellenexApi.PaymentMethodsListAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for PaymentMethodsListAsync. Its key holds only
                // CancellationToken.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodsListAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse> global::Pellenex.Api.Contracts.IPellenexApi.PaymentMethodCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreatePaymentMethodRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for PaymentMethodCreateAsync: [req, boxed ct] under
                // [CreatePaymentMethodRequest, CancellationToken], awaited as one
                // PaymentMethodDefinitionResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreatePaymentMethodRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>> global::Pellenex.Api.Contracts.IPellenexApi.PaymentMethodsEnsureMealCardsAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for PaymentMethodsEnsureMealCardsAsync. Each interface call sends
                // a fresh request and returns the list that comes back.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodsEnsureMealCardsAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The one update reached through the interface that yields a value. It must keep
            /// PaymentMethodDefinitionResponse in the cast, or the await throws
            /// InvalidCastException.
            /// </summary>
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse> global::Pellenex.Api.Contracts.IPellenexApi.PaymentMethodUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdatePaymentMethodRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Trace: [boxed id, req, boxed ct] under [Guid, UpdatePaymentMethodRequest,
                // CancellationToken], with the deserialized response returned from the await.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentMethodDefinitionResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdatePaymentMethodRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.PaymentMethodDeleteAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for PaymentMethodDeleteAsync: [boxed id, boxed ct] with the
                // non-generic Task cast.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PaymentMethodDeleteAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountCreatedResponse> global::Pellenex.Api.Contracts.IPellenexApi.StartStockCountAsync(
                global::Pellenex.Api.Contracts.Dto.StartStockCountRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for StartStockCountAsync: [req, boxed ct], awaited as
                // Task<StockCountCreatedResponse>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "StartStockCountAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.StartStockCountRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.StockCountListResponse>> global::Pellenex.Api.Contracts.IPellenexApi.ListStockCountsAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for ListStockCountsAsync, cast to a StockCountListResponse list.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.StockCountListResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ListStockCountsAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountDetailResponse> global::Pellenex.Api.Contracts.IPellenexApi.GetStockCountAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for GetStockCountAsync: [boxed id, boxed ct], awaited as
                // StockCountDetailResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountDetailResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "GetStockCountAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.UpsertStockCountItemAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpsertStockCountItemRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for UpsertStockCountItemAsync: the count id in slot 0 and the
                // item request in slot 1. A repeat call sends a second identical request.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UpsertStockCountItemAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpsertStockCountItemRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountResultResponse> global::Pellenex.Api.Contracts.IPellenexApi.CompleteStockCountAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CompleteStockCountAsync, cast to
                // Task<StockCountResultResponse>. Its key shape equals that of
                // CancelStockCountAsync just below.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockCountResultResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CompleteStockCountAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.CancelStockCountAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CancelStockCountAsync. It is a bare Task, so nothing from the
                // response is returned.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CancelStockCountAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.LowStockResponse>> global::Pellenex.Api.Contracts.IPellenexApi.ReportsLowStockAsync(
                global::System.Guid? branchId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for ReportsLowStockAsync. Nullable<Guid> in the Type[] must stay
                // as written, and a null branchId becomes a null element.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.LowStockResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsLowStockAsync",
                    new global::System.Type[] { typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { branchId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Parties.Customer>> global::Pellenex.Api.Contracts.IPellenexApi.CustomersListAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CustomersListAsync. The whole Customer list arrives in one
                // awaited result.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Parties.Customer>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomersListAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer> global::Pellenex.Api.Contracts.IPellenexApi.CustomerByIdAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CustomerByIdAsync: [boxed id, boxed ct], awaited as a domain
                // Customer.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomerByIdAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer> global::Pellenex.Api.Contracts.IPellenexApi.CustomerByPhoneAsync(
                string phone,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CustomerByPhoneAsync. phone goes into slot 0 exactly as the
                // caller passed it.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomerByPhoneAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { phone, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer> global::Pellenex.Api.Contracts.IPellenexApi.CustomersCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateCustomerRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CustomersCreateAsync: [req, boxed ct], awaited as a domain
                // Customer.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Customer>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomersCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateCustomerRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.CustomersUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateCustomerRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CustomersUpdateAsync: [boxed id, req, boxed ct], as a bare
                // Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomersUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateCustomerRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CustomerPaymentCreatedResponse> global::Pellenex.Api.Contracts.IPellenexApi.CustomerPaymentAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.CustomerPaymentRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CustomerPaymentAsync: [boxed id, req, boxed ct] under [Guid,
                // CustomerPaymentRequest, CancellationToken], awaited as
                // Task<CustomerPaymentCreatedResponse>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CustomerPaymentCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomerPaymentAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.CustomerPaymentRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The from, to and tz strings must stay in declared order here as well, because the
            /// lookup cannot detect a swap among same-typed values.
            /// </summary>
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CustomerStatementResponse> global::Pellenex.Api.Contracts.IPellenexApi.CustomerStatementAsync(
                global::System.Guid id,
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // The five slots line up with [Guid, string, string, string, CancellationToken]. A
                // null among the strings keeps its slot as a null element.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CustomerStatementResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CustomerStatementAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Parties.Supplier>> global::Pellenex.Api.Contracts.IPellenexApi.SuppliersListAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SuppliersListAsync, cast to a domain Supplier list.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Domain.Parties.Supplier>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SuppliersListAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Supplier> global::Pellenex.Api.Contracts.IPellenexApi.SupplierCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateSupplierRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SupplierCreateAsync: [req, boxed ct], awaited as a domain
                // Supplier.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Domain.Parties.Supplier>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SupplierCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateSupplierRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.SupplierUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateSupplierRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SupplierUpdateAsync: [boxed id, req, boxed ct], as a bare
                // Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SupplierUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateSupplierRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SupplierPaymentCreatedResponse> global::Pellenex.Api.Contracts.IPellenexApi.SupplierPayAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.SupplierPaymentRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for SupplierPayAsync: [boxed id, req, boxed ct], awaited as
                // Task<SupplierPaymentCreatedResponse>.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SupplierPaymentCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "SupplierPayAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.SupplierPaymentRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// from and to share the type DateOnly?, so their object[] order is the only guard,
            /// just as in the public member.
            /// </summary>
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceListResponse>> global::Pellenex.Api.Contracts.IPellenexApi.PurchaseInvoicesListAsync(
                global::System.DateOnly? from,
                global::System.DateOnly? to,
                global::System.Guid? supplierId,
                global::System.Threading.CancellationToken ct)
            {
                // Worked case: (a, null, s) with a DateOnly a and a Guid s gives [boxed DateOnly
                // a, null, boxed Guid s, boxed ct].
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceListResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PurchaseInvoicesListAsync",
                    new global::System.Type[] { typeof(global::System.Nullable<global::System.DateOnly>), typeof(global::System.Nullable<global::System.DateOnly>), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, supplierId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceDetailResponse> global::Pellenex.Api.Contracts.IPellenexApi.PurchaseInvoiceByIdAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for PurchaseInvoiceByIdAsync: [boxed id, boxed ct], awaited as
                // PurchaseInvoiceDetailResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceDetailResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PurchaseInvoiceByIdAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceCreatedResponse> global::Pellenex.Api.Contracts.IPellenexApi.PurchaseInvoiceCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreatePurchaseInvoiceRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for PurchaseInvoiceCreateAsync: [req, boxed ct], awaited as
                // PurchaseInvoiceCreatedResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PurchaseInvoiceCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "PurchaseInvoiceCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreatePurchaseInvoiceRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.IncomeExpenseTypeResponse>> global::Pellenex.Api.Contracts.IPellenexApi.IncomeExpenseTypesListAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for IncomeExpenseTypesListAsync, with a one-element object[]
                // holding the boxed token.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.IncomeExpenseTypeResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseTypesListAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseTypeResponse> global::Pellenex.Api.Contracts.IPellenexApi.IncomeExpenseTypeCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateIncomeExpenseTypeRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for IncomeExpenseTypeCreateAsync: [req, boxed ct], awaited as
                // IncomeExpenseTypeResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseTypeResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseTypeCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateIncomeExpenseTypeRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.IncomeExpenseTypeUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateIncomeExpenseTypeRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for IncomeExpenseTypeUpdateAsync: [boxed id, req, boxed ct], as a
                // bare Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseTypeUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateIncomeExpenseTypeRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// The four string filters bind by position. A reordering here changes which filter
            /// each value fills without any error.
            /// </summary>
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseEntriesResponse> global::Pellenex.Api.Contracts.IPellenexApi.IncomeExpenseEntriesListAsync(
                string from,
                string to,
                string kind,
                string typeId,
                global::System.Threading.CancellationToken ct)
            {
                // The five slots are from, to, kind, typeId, then the boxed token. A null filter
                // stays in its slot as a null element.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseEntriesResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseEntriesListAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, kind, typeId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseEntryCreatedResponse> global::Pellenex.Api.Contracts.IPellenexApi.IncomeExpenseEntryCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateIncomeExpenseEntryRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for IncomeExpenseEntryCreateAsync: [req, boxed ct], awaited as
                // IncomeExpenseEntryCreatedResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.IncomeExpenseEntryCreatedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseEntryCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateIncomeExpenseEntryRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.IncomeExpenseEntryDeleteAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for IncomeExpenseEntryDeleteAsync: [boxed id, boxed ct], as a
                // bare Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "IncomeExpenseEntryDeleteAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.OpenShiftResponse> global::Pellenex.Api.Contracts.IPellenexApi.CashOpenShiftAsync(
                global::Pellenex.Api.Contracts.Dto.OpenShiftRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CashOpenShiftAsync: [req, boxed ct], awaited as
                // OpenShiftResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.OpenShiftResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashOpenShiftAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.OpenShiftRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse> global::Pellenex.Api.Contracts.IPellenexApi.CashCloseShiftAsync(
                global::System.Guid sessionId,
                global::Pellenex.Api.Contracts.Dto.CloseShiftRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CashCloseShiftAsync: [boxed sessionId, req, boxed ct] under
                // [Guid, CloseShiftRequest, CancellationToken], awaited as ShiftSummaryResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashCloseShiftAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.CloseShiftRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { sessionId, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftCloseWarningsResponse> global::Pellenex.Api.Contracts.IPellenexApi.CashShiftCloseCheckAsync(
                global::System.Guid sessionId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CashShiftCloseCheckAsync, awaited as
                // ShiftCloseWarningsResponse. This check and the close above are two separate
                // requests from this side.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftCloseWarningsResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashShiftCloseCheckAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { sessionId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse> global::Pellenex.Api.Contracts.IPellenexApi.CashShiftSummaryAsync(
                global::System.Guid sessionId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CashShiftSummaryAsync. It has the same key shape as the close
                // check but is cast to ShiftSummaryResponse instead.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashShiftSummaryAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { sessionId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse> global::Pellenex.Api.Contracts.IPellenexApi.CashCurrentShiftAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for CashCurrentShiftAsync. The object[] holds only the boxed
                // token.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ShiftSummaryResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "CashCurrentShiftAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.DashboardResponse> global::Pellenex.Api.Contracts.IPellenexApi.ReportsDashboardAsync(
                string tz,
                global::System.Guid? branchId,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for ReportsDashboardAsync: [tz, branchId or null, boxed ct] under
                // [string, Nullable<Guid>, CancellationToken].
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.DashboardResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsDashboardAsync",
                    new global::System.Type[] { typeof(string), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { tz, branchId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.DailyReportResponse> global::Pellenex.Api.Contracts.IPellenexApi.ReportsDailyAsync(
                string date,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for ReportsDailyAsync: [date, tz, boxed ct]. Both strings share a
                // type, so only their slots keep them apart.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.DailyReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsDailyAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { date, tz, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SalesReportResponse> global::Pellenex.Api.Contracts.IPellenexApi.ReportsSalesAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for ReportsSalesAsync: [from, to, tz, boxed ct], awaited as
                // SalesReportResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.SalesReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsSalesAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ProductReportResponse> global::Pellenex.Api.Contracts.IPellenexApi.ReportsProductsAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for ReportsProductsAsync, awaited as ProductReportResponse under
                // the shared three-string key.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.ProductReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsProductsAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CashierReportResponse> global::Pellenex.Api.Contracts.IPellenexApi.ReportsCashiersAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for ReportsCashiersAsync, awaited as CashierReportResponse under
                // the shared three-string key.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.CashierReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsCashiersAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentReportResponse> global::Pellenex.Api.Contracts.IPellenexApi.ReportsPaymentsAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for ReportsPaymentsAsync, awaited as PaymentReportResponse under
                // the shared three-string key.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.PaymentReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsPaymentsAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.TaxReportResponse> global::Pellenex.Api.Contracts.IPellenexApi.ReportsTaxAsync(
                string from,
                string to,
                string tz,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for ReportsTaxAsync, awaited as TaxReportResponse. It is the
                // fifth report member sharing the three-string key.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.TaxReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsTaxAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, ct})!)).ConfigureAwait(false);
            }
            
            /// <summary>
            /// productId and branchId must keep the same order as in the Type[] and the public
            /// member. Both are Guid?, so a swap goes unnoticed.
            /// </summary>
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockMovementReportResponse> global::Pellenex.Api.Contracts.IPellenexApi.ReportsStockMovementsAsync(
                string from,
                string to,
                string tz,
                global::System.Guid? productId,
                global::System.Guid? branchId,
                global::System.Threading.CancellationToken ct)
            {
                // The six slots match the public member. For example, (f, t, z, null, b) gives [f,
                // t, z, null, boxed b, boxed ct].
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.StockMovementReportResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "ReportsStockMovementsAsync",
                    new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Nullable<global::System.Guid>), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { from, to, tz, productId, branchId, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.UserManagementResponse>> global::Pellenex.Api.Contracts.IPellenexApi.UsersManagementAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for UsersManagementAsync, cast to a UserManagementResponse list.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.UserManagementResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UsersManagementAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.UserUpsertedResponse> global::Pellenex.Api.Contracts.IPellenexApi.UserCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateUserRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for UserCreateAsync: [req, boxed ct], awaited as
                // UserUpsertedResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.UserUpsertedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UserCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateUserRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.UserUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateUserRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for UserUpdateAsync: [boxed id, req, boxed ct], as a bare Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UserUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateUserRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.UserResetPinAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.ResetUserPinRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for UserResetPinAsync: [boxed id, req, boxed ct], as a bare Task.
                // ResetUserPinRequest in the middle slot separates its key from the update's.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UserResetPinAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.ResetUserPinRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.UserDeleteAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for UserDeleteAsync: [boxed id, boxed ct], as a bare Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "UserDeleteAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.TableManagementResponse>> global::Pellenex.Api.Contracts.IPellenexApi.TablesManagementAsync(
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for TablesManagementAsync, cast to a TableManagementResponse
                // list.
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Pellenex.Api.Contracts.Dto.TableManagementResponse>>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TablesManagementAsync",
                    new global::System.Type[] { typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.TableUpsertedResponse> global::Pellenex.Api.Contracts.IPellenexApi.TableCreateAsync(
                global::Pellenex.Api.Contracts.Dto.CreateTableRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for TableCreateAsync: [req, boxed ct], awaited as
                // TableUpsertedResponse.
                return await ((global::System.Threading.Tasks.Task<global::Pellenex.Api.Contracts.Dto.TableUpsertedResponse>)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TableCreateAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.CreateTableRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.TableUpdateAsync(
                global::System.Guid id,
                global::Pellenex.Api.Contracts.Dto.UpdateTableRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for TableUpdateAsync: [boxed id, req, boxed ct], as a bare Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TableUpdateAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::Pellenex.Api.Contracts.Dto.UpdateTableRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, req, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.TableDeleteAsync(
                global::System.Guid id,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for TableDeleteAsync: [boxed id, boxed ct], as a bare Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TableDeleteAsync",
                    new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { id, ct})!)).ConfigureAwait(false);
            }
            
            async global::System.Threading.Tasks.Task global::Pellenex.Api.Contracts.IPellenexApi.TableUpdateLayoutAsync(
                global::Pellenex.Api.Contracts.Dto.UpdateTableLayoutRequest req,
                global::System.Threading.CancellationToken ct)
            {
                // Interface path for TableUpdateLayoutAsync, the last member: [req, boxed ct]
                // under [UpdateTableLayoutRequest, CancellationToken], as a bare Task.
                await ((global::System.Threading.Tasks.Task)(this.requestBuilder.BuildRestResultFuncForMethod(
                    "TableUpdateLayoutAsync",
                    new global::System.Type[] { typeof(global::Pellenex.Api.Contracts.Dto.UpdateTableLayoutRequest), typeof(global::System.Threading.CancellationToken) }
                , null)(this.Client, new object[] { req, ct})!)).ConfigureAwait(false);
            }
            
        }
    }
}
