/*
 * Maps the catalog HTTP API under /api/v1/catalog onto one route group that needs an authenticated
 * user and a valid licence. Read routes open a unit of work, either through ReadScope or, for the
 * two file exports, through an explicit ReadCommitted transaction that is rolled back in finally.
 * They query repositories for the session branch and for a warehouse taken from the session or
 * from the default warehouse. Write routes pass request bodies to application services and map
 * results through ResultProblemMapper, usually behind the Management policy or a capability and a
 * branch lock. Till product reads apply TimedPriceEngine at the current clock time.
 */
using System.Threading;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Api.Auth;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Application.Services.Setup;
using Pellenex.Domain.Catalog;
using Microsoft.AspNetCore.Authorization;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Static holder for the extension method that maps every catalog route and for the private helpers
/// those routes share. It keeps no state of its own.
/// </summary>
public static class CatalogEndpoints
{
    /// <summary>
    /// Extends the endpoint builder and returns the same builder, so startup can chain the call.
    /// Minimal APIs bind each handler's parameters: simple types come from the route or query,
    /// request types from the JSON body, and services such as IUnitOfWork or IPosSession from
    /// dependency injection.
    /// </summary>
    public static IEndpointRouteBuilder MapCatalogEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in this group needs an authenticated user and a valid licence, on top of its
        // own policy or capability.
        var group = app.MapGroup("/api/v1/catalog")
            .RequireAuthorization()
            .RequireValidLicense();
        // CSV export of the branch's product list. Besides the group requirements, it needs the
        // Management policy.
        group.MapGet(
                "/products/export/csv",
                async (
                    IUnitOfWork uow,
                    IProductRepository repo,
                    IWarehouseRepository warehouses,
                    IPosSession session,
                    CancellationToken ct) =>
                {
                    // This export opens its own ReadCommitted transaction instead of going through
                    // ReadScope. The finally block rolls it back on every path, since nothing is
                    // written.
                    await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
                    // Everything after BeginAsync is inside try, so the transaction is closed even
                    // if the warehouse lookup, the repository call or building the file throws.
                    try
                    {
                        // When the session carries no warehouse, stock figures come from the
                        // default warehouse. If there is no default either, Guid.Empty is passed
                        // on to the repository.
                        var wh = session.WarehouseId;
                        if (wh == Guid.Empty)
                        {
                            // The default-warehouse lookup runs inside the same transaction as the
                            // export query.
                            var def = await warehouses.GetDefaultAsync(ct);
                            wh = def?.Id ?? Guid.Empty;
                        }
                        // The export is scoped to the session's branch and the warehouse resolved
                        // above.
                        var rows = await repo.ListForCsvExportAsync(session.BranchId, wh, ct);
                        // The header array and each row array are matched by position, with 15
                        // entries each. Adding or moving a column means changing both arrays in
                        // the same order. TaxPercent is formatted with the invariant culture and
                        // no decimals, so a rate of 20 is always written as 20 whatever the server
                        // culture. The two yes/no columns use fixed strings.
                        return CsvBuilder.File(
                            "urunler.csv",
                            new[]
                            {
                                "SKU", "Ad", "Kategori", "Birim", "KDV", "Fiyat", "Alış Fiyatı", "Kritik Stok", "Mevcut Stok", "Barkodlar",
                                "Aktif", "Tartılı", "PLU", "Üretici Kodu", "Marka"
                            },
                            rows.Select(r => (IReadOnlyList<object?>)new object?[]
                            {
                                r.Sku, r.Name, r.CategoryName, r.UnitName, r.TaxPercent.ToString("0", CultureInfo.InvariantCulture),
                                r.Price, r.LastPurchasePrice, r.ReorderLevel, r.StockQuantity, r.Barcodes,
                                r.IsActive ? "Evet" : "Hayır",
                                r.IsWeighted ? "Evet" : "Hayır", r.PluCode, r.ManufacturerCode, r.Brand
                            }));
                    }
                    finally
                    {
                        // Rollback runs after success and after an exception alike; the
                        // transaction only serves the read, so nothing is ever committed here.
                        await uow.RollbackAsync(ct);
                    }
                })
            .RequireAuthorization("Management");

        // Main product list for the till. It has no extra policy, so any licensed, authenticated
        // user can call it. Filters, paging and the id list all come from the query string.
        group.MapGet(
                "/products",
                async (
                    Guid? categoryId,
                    Guid? panelId,
                    Guid? priceListId,
                    string? search,
                    int? limit,
                    int? offset,
                    string? ids,
                    bool? includeInactive,
                    ClaimsPrincipal user,
                    IAuthorizationService authz,
                    IUnitOfWork uow,
                    IProductRepository repo,
                    IWarehouseRepository warehouses,
                    IPosSession session,
                    TimedPriceEngine timed,
                    IClock clock,
                    CancellationToken ct) =>
                {
                    // Only an explicit includeInactive=true triggers the Management check; null or
                    // false just lists active rows. A caller without the policy gets the PIN
                    // step-up response when StepUp reports one is required, otherwise 403, never a
                    // silently filtered list.
                    var inactive = false;
                    if (includeInactive == true)
                    {
                        // The policy is evaluated on demand with AuthorizeAsync because the route
                        // cannot require Management for only one value of a query parameter.
                        var auth = await authz.AuthorizeAsync(user, "Management");
                        if (!auth.Succeeded)
                        {
                            // StepUp decides between the PIN step-up result and a plain 403. The
                            // endpoint leaves both the check and the response shape to it.
                            return StepUp.IsPinRequired(user)
                                ? StepUp.PinRequiredResult()
                                : Results.Forbid();
                        }

                        inactive = true;
                    }
                    // The warehouse lookup, the list query and timed pricing all run inside one
                    // ReadScope call and use the token c that ReadScope hands to the lambda.
                    return await ReadScope.ReadAsync(uow, async c =>
                    {
                        // Same warehouse fallback as the CSV export: session warehouse, then
                        // default warehouse, then Guid.Empty.
                        var wid = session.WarehouseId;
                        if (wid == Guid.Empty)
                        {
                            var wh = await warehouses.GetDefaultAsync(c);
                            wid = wh?.Id ?? Guid.Empty;
                        }
                        // limit is passed as null when absent, while offset defaults to 0. The
                        // inactive flag reaches the repository only after the policy check above.
                        // Example: ?offset=40&limit=20&ids=a,b gives offset 40, limit 20 and
                        // whatever ParseIds keeps from "a,b".
                        var items = await repo.ListWithCurrentPriceAsync(
                            categoryId, panelId, priceListId, search, session.BranchId, wid, c,
                            limit, offset ?? 0, ParseIds(ids), inactive);
                        // Timed price rules are applied in memory after the read, at this
                        // request's clock.UtcNow. Returned prices therefore reflect the rule in
                        // force at that instant and may differ from the stored price.
                        return await timed.ApplyAsync(items, clock.UtcNow, c);
                    }, ct);
                });

        // Marks a product unavailable or available again, optionally until a UTC time and with a
        // reason. It needs the menu.availability capability instead of the Management policy.
        group.MapPut(
                "/products/{productId:guid}/availability",
                async (Guid productId, ProductAvailabilityRequest req, SetProductAvailabilityService svc, CancellationToken ct) =>
                {
                    // A successful change returns 204 with no body; any failure goes through
                    // ResultProblemMapper.
                    var result = await svc.ExecuteAsync(productId, req.Unavailable, req.UntilUtc, req.Reason, ct);
                    // IsSuccess is checked directly instead of going through Match, because a
                    // success carries nothing the response returns.
                    return result.IsSuccess
                        ? Results.NoContent()
                        : ResultProblemMapper.ToProblem(result.Error);
                })
            .RequireCapability("menu.availability");

        // Lists the branch's active availability entries. The handler is not async; it returns
        // ReadScope's task directly. The session branch and this request's clock time are the only
        // inputs.
        group.MapGet(
                "/unavailable-products",
                (
                    IUnitOfWork uow,
                    IProductAvailabilityRepository repo,
                    IPosSession session,
                    IClock clock,
                    CancellationToken ct) => ReadScope.ReadAsync(uow, c =>
                        repo.ListActiveByBranchAsync(session.BranchId, clock.UtcNow, c), ct))
            .RequireCapability("table.read");

        // Menu information is returned as whatever the service's ExecuteAsync produces, with no
        // result mapping in this handler.
        group.MapGet("/menu-info", (MenuInfoService svc, CancellationToken ct) => svc.ExecuteAsync(ct))
            .RequireCapability("table.read");

        // Check run before publishing. It carries the same capability and the same branch lock key
        // as the publish route below.
        group.MapGet(
                "/menu-validation",
                async (MenuValidationService svc, CancellationToken ct) =>
                {
                    var issues = await svc.ExecuteAsync(ct);
                    // Publishable means no issue has severity "error"; other severities do not
                    // block. An empty issue list counts as publishable because All is true on an
                    // empty sequence.
                    return Results.Ok(new
                    {
                        publishable = issues.All(x => x.Severity != "error"),
                        issues
                    });
                })
            .RequireCapability("menu.publish")
            .LockedOnBranch("menu_publications");

        // Publishes the current menu with the optional note from the body. Only the version,
        // publish time and content hash of the new publication are returned, not its content.
        group.MapPost(
                "/menu-publications",
                async (MenuPublicationRequest req, PublishMenuService svc, CancellationToken ct) =>
                {
                    var result = await svc.ExecuteAsync(req.Note, ct);
                    // Match builds the 200 body from the success value; failure responses are left
                    // to ResultProblemMapper.
                    return ResultProblemMapper.Match(
                        result,
                        r => Results.Ok(new
                        {
                            r.Version,
                            r.PublishedAtUtc,
                            contentHash = r.ContentHash
                        }));
                })
            .RequireCapability("menu.publish")
            .LockedOnBranch("menu_publications");

        // Returns the latest publication of the session's branch; the table.read capability is
        // enough to read it.
        group.MapGet(
                "/menu-publications/latest",
                (IUnitOfWork uow, IMenuPublicationRepository repo, IPosSession session, CancellationToken ct) =>
                    ReadScope.ReadAsync(
                        uow,
                        async c =>
                        {
                            var publication = await repo.GetLatestAsync(session.BranchId, c);
                            // A branch with no publication yields null from the read instead of a
                            // mapped response.
                            return publication is null ? null : ToPublicationResponse(publication);
                        },
                        ct))
            .RequireCapability("table.read");

        // With the int route constraint, a non-numeric version does not match this route at all
        // instead of reaching the handler.
        group.MapGet(
                "/menu-publications/{version:int}",
                (int version, IUnitOfWork uow, IMenuPublicationRepository repo, IPosSession session, CancellationToken ct) =>
                    ReadScope.ReadAsync(
                        uow,
                        async c =>
                        {
                            // The lookup is keyed by branch as well as version, so a publication
                            // with the same version number in another branch is not found from
                            // this session.
                            var publication = await repo.GetByVersionAsync(session.BranchId, version, c);
                            // A version that does not exist for this branch yields null instead of
                            // a mapped response.
                            return publication is null ? null : ToPublicationResponse(publication);
                        },
                        ct))
            .RequireCapability("table.read");

        // Unlike the int-constrained route above, version here is an unconstrained string and is
        // passed to the service as text.
        group.MapGet(
                "/menu-publications/{version}/price-list",
                async (string version, string? format, GetMenuPriceListService svc, CancellationToken ct) =>
                {
                    // A missing or empty format means html; any other value is rejected with 400
                    // before the service runs.
                    if (!string.IsNullOrEmpty(format) && !string.Equals(format, "html", StringComparison.OrdinalIgnoreCase))
                        return Results.Problem("Geçersiz format. Yalnız html desteklenir.", statusCode: StatusCodes.Status400BadRequest, title: "Validation failed", type: "validation");

                    // The service is reached only after the format check has passed.
                    var result = await svc.ExecuteAsync(version, ct);
                    // On success the HTML string is written as text/html, and the UTF-8 encoding
                    // argument sets how the string is turned into bytes.
                    return ResultProblemMapper.Match(result, html => Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8));
                })
            .RequireCapability("table.read");

        // Exports scale PLU data as CSV or plain text. priceListId may be absent and is then
        // passed to the repository as null.
        group.MapGet("/products/scale-plu/export", async (
                string? format, Guid? priceListId,
                IUnitOfWork uow, IProductRepository repo, CancellationToken ct) =>
            {
                // A missing or empty format is accepted and produces CSV, since isTxt below is
                // true only for "txt" (case-insensitive).
                if (!string.IsNullOrEmpty(format)
                    && !string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(format, "txt", StringComparison.OrdinalIgnoreCase))
                    return Results.Problem("Geçersiz format. csv veya txt olmalı.", statusCode: 400, type: "validation", title: "Validation failed");
                // With format missing, string.Equals(null, "txt", ...) is false, so the CSV branch
                // is taken. ?format=TXT is true here because the comparison ignores case.
                var isTxt = string.Equals(format, "txt", StringComparison.OrdinalIgnoreCase);
                // Like the product CSV export, this route manages its own ReadCommitted
                // transaction and rolls it back in finally, since it only reads.
                await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
                try
                {
                    // The repository gets the handler's ct directly, because there is no ReadScope
                    // lambda here.
                    var rows = await repo.ListForScalePluAsync(priceListId, ct);
                    // ScalePluExport builds the whole file as one string before encoding, so the
                    // response body is held in memory in full.
                    var content = ScalePluExport.Build(rows, isTxt ? ScalePluFormat.Txt : ScalePluFormat.Csv);
                    // Only the CSV variant gets the UTF-8 byte order mark in front; the txt
                    // variant for the scale is written as bare UTF-8 bytes. Adding the preamble to
                    // txt would put three extra bytes at the start of the scale file.
                    var bytes = isTxt ? Encoding.UTF8.GetBytes(content)
                        : Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(content)).ToArray();
                    // File name and content type follow the same isTxt flag as the encoding. For
                    // example, format=txt gives terazi-plu.txt as text/plain, and a missing format
                    // gives terazi-plu.csv as text/csv.
                    return Results.File(
                        bytes,
                        isTxt ? "text/plain; charset=utf-8" : "text/csv; charset=utf-8",
                        isTxt ? "terazi-plu.txt" : "terazi-plu.csv");
                }
                finally { await uow.RollbackAsync(ct); }
            })
            .RequireAuthorization("Management");

        // Returns label data for the chosen products. The body is validated before any unit of
        // work is opened.
        group.MapPost("/products/labels", async (
                ProductLabelsRequest req,
                IUnitOfWork uow, IProductRepository repo, CancellationToken ct) =>
            {
                // Label requests need between 1 and 200 product ids; a null list and an empty list
                // get the same 400.
                if (req.ProductIds is null || req.ProductIds.Count == 0)
                    return Results.Problem("En az bir ürün seçilmelidir.", statusCode: 400, type: "validation", title: "Validation failed");
                // Exactly 200 ids passes and 201 is rejected. Duplicate ids count toward the
                // limit, because only Count is checked.
                if (req.ProductIds.Count > 200)
                    return Results.Problem("En fazla 200 ürün", statusCode: 400, type: "validation", title: "Validation failed");
                return await ReadScope.ReadAsync(uow, async c =>
                {
                    // The id list and PriceListId are passed to the repository as sent in the
                    // body.
                    var rows = await repo.ListForLabelsAsync(req.ProductIds, req.PriceListId, c);
                    // Each row is projected into ProductLabelDto with six fields. ToList runs
                    // inside the read scope, so the rows are materialised before the scope ends.
                    return rows.Select(x => new ProductLabelDto(x.Id, x.Sku, x.Name, x.Price, x.PrimaryBarcode, x.UnitName)).ToList();
                }, ct);
            })
            .RequireAuthorization("Management");

        // Imports products from an uploaded CSV file. DisableAntiforgery turns off the antiforgery
        // check that form-file binding otherwise brings, and the branch lock covers both the
        // products and prices keys.
        group.MapPost("/products/import/csv",
                async (
                    IFormFile file,
                    ImportProductsCsvService svc,
                    CancellationToken ct) =>
                {
                    // A zero-length upload is rejected before any reading or decoding.
                    if (file.Length <= 0)
                        return Results.Problem("CSV dosyası boş.", statusCode: StatusCodes.Status400BadRequest, title: "Validation failed", type: "validation");
                    // The try covers decoding and the import itself, but only
                    // DecoderFallbackException is caught. Any other exception from the service
                    // propagates.
                    try
                    {
                        // Decoding with throwOnInvalid makes malformed byte sequences throw
                        // DecoderFallbackException instead of turning into U+FFFD replacement
                        // characters. A file saved in another encoding is therefore rejected with
                        // 400 below rather than imported with garbled names. StreamReader still
                        // detects and skips a leading UTF-8 byte order mark, so such files read
                        // back.
                        using var reader = new StreamReader(file.OpenReadStream(), new UTF8Encoding(false, throwOnInvalidBytes: true));
                        // The whole file is read into one string before the service sees it. The
                        // service takes text, not a stream.
                        var csv = await reader.ReadToEndAsync(ct);
                        var result = await svc.ExecuteAsync(csv, ct);
                        // The service result is returned with 200 as it is, without going through
                        // ResultProblemMapper.
                        return Results.Ok(result);
                    }
                    catch (DecoderFallbackException)
                    {
                        // The encoding failure uses the same title and type as the other
                        // validation problems in this file.
                        return Results.Problem("CSV UTF-8 kodlamasında olmalı.", statusCode: StatusCodes.Status400BadRequest, title: "Validation failed", type: "validation");
                    }
                })
            .RequireAuthorization("Management")
            .DisableAntiforgery()
            .LockedOnBranch("products", "prices");

        // Looks up one product by SKU for the till, with an optional price list and the same
        // Management gate for inactive products.
        group.MapGet(
                "/products/by-sku/{sku}",
                async (string sku,
                    Guid? priceListId,
                    bool? includeInactive,
                    ClaimsPrincipal user,
                    IAuthorizationService authz,
                    IUnitOfWork uow,
                    IProductRepository repo,
                    IWarehouseRepository warehouses,
                    IPosSession session,
                    TimedPriceEngine timed,
                    IClock clock,
                    CancellationToken ct) =>
                {
                    // Same inactive-product gate as the product list: Management is required only
                    // when includeInactive is true.
                    var inactive = false;
                    if (includeInactive == true)
                    {
                        var auth = await authz.AuthorizeAsync(user, "Management");
                        if (!auth.Succeeded)
                        {
                            return StepUp.IsPinRequired(user)
                                ? StepUp.PinRequiredResult()
                                : Results.Forbid();
                        }

                        inactive = true;
                    }
                    // ReadOptionalAsync is used because the lambda can return null, either for an
                    // unknown SKU or when the second lookup returns no item.
                    return await ReadScope.ReadOptionalAsync(uow, async c =>
                    {
                        // GetBySkuAsync gets no inactive flag or price list; here the SKU only
                        // resolves the product id.
                        var product = await repo.GetBySkuAsync(sku, c);
                        // An unknown SKU returns null before the warehouse lookup. A null item
                        // from GetListItemByIdAsync also passes through WithTimedPriceAsync as
                        // null.
                        if (product is null) return null;
                        // Same warehouse fallback as the product list: session warehouse, then
                        // default warehouse, then Guid.Empty.
                        var wid = session.WarehouseId;
                        if (wid == Guid.Empty)
                        {
                            var wh = await warehouses.GetDefaultAsync(c);
                            wid = wh?.Id ?? Guid.Empty;
                        }
                        // The second query loads the list-shaped item for the session branch and
                        // resolved warehouse. The price list and the inactive flag are applied
                        // only here.
                        var item = await repo.GetListItemByIdAsync(product.Id, priceListId, session.BranchId, wid, c, inactive);
                        // Timed price rules are applied to the single item at the current clock
                        // time, as the list route does for a whole page.
                        return await WithTimedPriceAsync(timed, clock, item, c);
                    }, ct);
                });

        // The PLU lookup returns the repository object directly through ReadOrNotFoundAsync. It
        // has no inactive gate, no warehouse and no timed pricing, and nothing beyond the group
        // requirements.
        group.MapGet(
                "/products/by-plu/{plu}",
                (string plu, IUnitOfWork uow, IProductRepository repo, CancellationToken ct) =>
                    ReadScope.ReadOrNotFoundAsync(uow, c => repo.GetByPluAsync(plu, c), ct));

        // The category, panel, unit and tax lists share one shape: a ReadScope read of the
        // repository's unfiltered ListAsync with no policy beyond the group.
        group.MapGet(
                "/categories",
                (IUnitOfWork uow, ICategoryRepository repo, CancellationToken ct) =>
                    ReadScope.ReadAsync(uow, c => repo.ListAsync(c), ct));

        group.MapGet(
                "/panels",
                (IUnitOfWork uow, IProductPanelRepository repo, CancellationToken ct) =>
                    ReadScope.ReadAsync(uow, c => repo.ListAsync(c), ct));

        group.MapGet(
                "/units",
                (IUnitOfWork uow, IUnitRepository repo, CancellationToken ct) =>
                    ReadScope.ReadAsync(uow, c => repo.ListAsync(c), ct));

        group.MapGet(
                "/taxes",
                (IUnitOfWork uow, ITaxRepository repo, CancellationToken ct) =>
                    ReadScope.ReadAsync(uow, c => repo.ListAsync(c), ct));


        // The table list is the only lookup list here that also requires the Pos licence module.
        group.MapGet(
                "/tables",
                (IUnitOfWork uow, ITableRepository repo, CancellationToken ct) =>
                    ReadScope.ReadAsync(uow, c => repo.ListAsync(c), ct))
            .RequireModule(LicenseModule.Pos);

        // Modifier groups (read)
        static IResult ToModifierGroupsResult(IReadOnlyList<ModifierGroupView> rows) => Results.Ok(rows);

        // Lists modifier groups for any authenticated user; the success value goes through the
        // static local ToModifierGroupsResult.
        group.MapGet(
                "/modifier-groups",
                async (ListModifierGroupsService svc, CancellationToken ct) =>
                {
                    // The same service backs both modifier-group lists; this route passes true and
                    // the management route passes false.
                    var result = await svc.ExecuteAsync(true, ct);
                    // Passing the static method group lets both list routes share the same success
                    // mapping.
                    return ResultProblemMapper.Match(result, ToModifierGroupsResult);
                });

        group.MapGet(
                "/management/modifier-groups",
                async (ListModifierGroupsService svc, CancellationToken ct) =>
                {
                    var result = await svc.ExecuteAsync(false, ct);
                    return ResultProblemMapper.Match(result, ToModifierGroupsResult);
                })
            .RequireAuthorization("Management");

        // Returns one modifier group by id through GetAsync on the same list service.
        group.MapGet(
                "/management/modifier-groups/{id:guid}",
                async (Guid id, ListModifierGroupsService svc, CancellationToken ct) =>
                {
                    var result = await svc.GetAsync(id, ct);
                    return ResultProblemMapper.Match(result, r => Results.Ok(r));
                })
            .RequireAuthorization("Management");

        // Static local function used as the success mapper for the create and update routes below.
        static IResult ToModifierGroupResult(ModifierGroupView view) => Results.Ok(view);

        group.MapPost(
                "/management/modifier-groups",
                async (UpsertModifierGroupRequest req, UpsertModifierGroupService svc, CancellationToken ct) =>
                {
                    // A null id asks the upsert service to create a group.
                    // ModifierGroupMappers.ToInput converts the request body into the service's
                    // input type.
                    var result = await svc.ExecuteAsync(null, ModifierGroupMappers.ToInput(req), ct);
                    return ResultProblemMapper.Match(result, ToModifierGroupResult);
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("modifier_groups", "modifier_options");

        group.MapPut(
                "/management/modifier-groups/{id:guid}",
                async (Guid id, UpsertModifierGroupRequest req, UpsertModifierGroupService svc, CancellationToken ct) =>
                {
                    // Same service and mapping as the POST route, with the route id so that an
                    // existing group is targeted.
                    var result = await svc.ExecuteAsync(id, ModifierGroupMappers.ToInput(req), ct);
                    return ResultProblemMapper.Match(result, ToModifierGroupResult);
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("modifier_groups", "modifier_options");

        // The delete discards the success value and returns 204. All three modifier-group writes
        // hold the same branch lock keys.
        group.MapDelete(
                "/management/modifier-groups/{id:guid}",
                async (Guid id, DeleteModifierGroupService svc, CancellationToken ct) =>
                {
                    var result = await svc.ExecuteAsync(id, ct);
                    return ResultProblemMapper.Match(result, _ => Results.NoContent());
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("modifier_groups", "modifier_options");

        group.MapPut(
                "/management/products/{id:guid}/modifier-groups",
                async (Guid id, SetProductModifierGroupsRequest req, SetProductModifierGroupsService svc, CancellationToken ct) =>
                {
                    // req.GroupIds is passed as sent. The response returns the ids from the
                    // service's success value next to the product id, not the request list.
                    var result = await svc.ExecuteAsync(id, req.GroupIds, ct);
                    return ResultProblemMapper.Match(result, ids => Results.Ok(new { productId = id, groupIds = ids }));
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("product_modifier_groups");

        // Overview of catalog translations and food information, for Management only.
        group.MapGet(
                "/management/i18n",
                async (CatalogI18nService svc, CancellationToken ct) =>
                {
                    var result = await svc.GetOverviewAsync(ct);
                    return ResultProblemMapper.Match(result, r => Results.Ok(r));
                })
            .RequireAuthorization("Management");

        group.MapPut(
                "/management/i18n",
                async (SaveCatalogI18nRequest req, CatalogI18nService svc, CancellationToken ct) =>
                {
                    // A missing Translations or Foods section is passed to the service as null,
                    // not as an empty list.
                    var translations = req.Translations?
                        .Select(t => new I18nTranslationInput(t.EntityType, t.EntityId, t.Language, t.Name, t.Description))
                        .ToList();
                    var foods = req.Foods?
                        .Select(f => new I18nFoodInput(f.ProductId, f.Contains, f.Traces, f.Tags))
                        .ToList();
                    // Either list may be null when its section was missing from the body.
                    var result = await svc.SaveAsync(translations, foods, ct);
                    return ResultProblemMapper.Match(result, r => Results.Ok(r));
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("catalog_translations", "product_food_info");

        // Saves the menu language list through the same i18n service. Unlike the translation save
        // above, this route has no branch lock.
        group.MapPut(
                "/management/i18n/languages",
                async (SaveMenuLanguagesRequest req, CatalogI18nService svc, CancellationToken ct) =>
                {
                    var result = await svc.SaveLanguagesAsync(req.Languages, ct);
                    return ResultProblemMapper.Match(result, r => Results.Ok(r));
                })
            .RequireAuthorization("Management");

        // Combo template
        static IResult ToCombosResult(IReadOnlyList<ComboDto> r) => Results.Ok(r);
        // Single-combo counterpart of ToCombosResult, used by the get and set routes.
        static IResult ToComboResult(ComboDto r) => Results.Ok(r);

        // Public combo list. The true flag here and false on the management route select the two
        // variants of the same service call.
        group.MapGet(
                "/combos",
                async (ListCombosService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.ExecuteAsync(true, ct), ToCombosResult));

        // Same service as the public combo list, called with false instead of true and gated by
        // Management.
        group.MapGet(
                "/management/combos",
                async (ListCombosService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.ExecuteAsync(false, ct), ToCombosResult))
            .RequireAuthorization("Management");

        // Returns one combo, keyed by its product id.
        group.MapGet(
                "/management/combos/{productId:guid}",
                async (Guid productId, ListCombosService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.GetAsync(productId, ct), ToComboResult))
            .RequireAuthorization("Management");

        group.MapPut(
                "/management/combos/{productId:guid}",
                async (Guid productId, SetComboRequest req, SetComboService svc, ListCombosService list, CancellationToken ct) =>
                {
                    // The set service receives the groups exactly as sent, including null.
                    var set = await svc.ExecuteAsync(productId, req.Groups, ct);
                    // The null-forgiving Error! asserts that a failed result carries an error
                    // before it is mapped to a problem response.
                    if (set.IsFailure) return ResultProblemMapper.ToProblem(set.Error!);
                    // After a successful set, a null or empty group list leaves nothing to return,
                    // so the response is 204. Otherwise the combo is read again through
                    // ListCombosService and returned as stored.
                    if (req.Groups is null || req.Groups.Count == 0) return Results.NoContent();
                    // This is a separate service read after the set. If it fails, its error
                    // becomes the response even though the set already succeeded.
                    return ResultProblemMapper.Match(await list.GetAsync(productId, ct), ToComboResult);
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("combo_groups", "combo_options");

        // Deleting a combo uses the same branch lock keys as setting one and returns 204 on
        // success.
        group.MapDelete(
                "/management/combos/{productId:guid}",
                async (Guid productId, DeleteComboService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.ExecuteAsync(productId, ct), _ => Results.NoContent()))
            .RequireAuthorization("Management")
            .LockedOnBranch("combo_groups", "combo_options");

        // Timed/clock-based price rules CRUD
        static IResult ToTimedRulesResult(IReadOnlyList<TimedPriceRuleDto> r) => Results.Ok(r);
        // Mapper for a single timed price rule, used by both create and update.
        static IResult ToTimedRuleResult(TimedPriceRuleDto r) => Results.Ok(r);

        // All timed price rule routes require the Management policy; the list comes back through
        // ToTimedRulesResult.
        group.MapGet(
                "/management/timed-price-rules",
                async (TimedPriceRuleService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.ListAsync(ct), ToTimedRulesResult))
            .RequireAuthorization("Management");

        // The body binds straight to the service input type TimedPriceRuleInput, and a null id
        // makes UpsertAsync create a rule.
        group.MapPost(
                "/management/timed-price-rules",
                async (TimedPriceRuleInput req, TimedPriceRuleService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.UpsertAsync(null, req, ct), ToTimedRuleResult))
            .RequireAuthorization("Management")
            .LockedOnBranch("timed_price_rules");

        // Update calls the same UpsertAsync with the route id.
        group.MapPut(
                "/management/timed-price-rules/{id:guid}",
                async (Guid id, TimedPriceRuleInput req, TimedPriceRuleService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.UpsertAsync(id, req, ct), ToTimedRuleResult))
            .RequireAuthorization("Management")
            .LockedOnBranch("timed_price_rules");

        // Delete returns 204. All three rule writes lock the same timed_price_rules key.
        group.MapDelete(
                "/management/timed-price-rules/{id:guid}",
                async (Guid id, TimedPriceRuleService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.DeleteAsync(id, ct), _ => Results.NoContent()))
            .RequireAuthorization("Management")
            .LockedOnBranch("timed_price_rules");

        // Mapper shared by reading and setting a product's consumption policy.
        static IResult ToConsumptionPolicyResult(ConsumptionPolicyView v) => Results.Ok(v);

        group.MapGet(
                "/products/{id:guid}/consumption-policy",
                async (Guid id, ConsumptionPolicyService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.GetAsync(id, ct), ToConsumptionPolicyResult))
            .RequireAuthorization("Management");

        // Setting the policy holds the products lock key and returns the view from the service
        // result.
        group.MapPut(
                "/products/{id:guid}/consumption-policy",
                async (Guid id, SetConsumptionPolicyRequest req, ConsumptionPolicyService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.SetAsync(id, req.ConsumptionPolicy, ct), ToConsumptionPolicyResult))
            .RequireAuthorization("Management")
            .LockedOnBranch("products");

        // Ürün reçetesi ve seçenek malzeme eşlemesi.
        static IResult ToRecipeResult(ProductRecipeView v) => Results.Ok(v);
        // Mapper for a modifier option's ingredient lines.
        static IResult ToModifierRecipeResult(ModifierOptionRecipeLinesView v) => Results.Ok(v);

        // Reads a product's recipe. The view type is the same one returned after creating a
        // version.
        group.MapGet(
                "/products/{id:guid}/recipe",
                async (Guid id, RecipeService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.GetAsync(id, ct), ToRecipeResult))
            .RequireAuthorization("Management");

        // Each POST calls CreateVersionAsync with yield, note and lines from the body, under locks
        // on recipes and recipe_lines.
        group.MapPost(
                "/products/{id:guid}/recipe",
                async (Guid id, CreateRecipeVersionRequest req, RecipeService svc, CancellationToken ct) =>
                {
                    // A request without Lines passes null for the line list rather than an empty
                    // list.
                    var input = new RecipeVersionInput(
                        req.YieldQuantity, req.Note,
                        req.Lines?.Select(l => new RecipeLineInput(
                            l.IngredientProductId, l.Quantity, l.UnitId, l.ConversionFactor, l.WastePercent, l.SortOrder)).ToList());
                    // The line conversion keeps the body's order; SortOrder is copied through, not
                    // assigned here.
                    return ResultProblemMapper.Match(await svc.CreateVersionAsync(id, input, ct), ToRecipeResult);
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("recipes", "recipe_lines");

        // Reads the ingredient lines attached to one modifier option.
        group.MapGet(
                "/modifier-options/{id:guid}/recipe-lines",
                async (Guid id, ModifierOptionRecipeLinesService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.GetAsync(id, ct), ToModifierRecipeResult))
            .RequireAuthorization("Management");

        group.MapPut(
                "/modifier-options/{id:guid}/recipe-lines",
                async (Guid id, SetModifierOptionRecipeLinesRequest req, ModifierOptionRecipeLinesService svc, CancellationToken ct) =>
                {
                    // A request without Lines passes null to SetAsync rather than an empty list.
                    var input = req.Lines?.Select(l => new ModifierOptionRecipeLineInput(
                        l.IngredientProductId, l.Quantity, l.SortOrder)).ToList();
                    // SetAsync receives the converted list, or null, in a single call, under the
                    // modifier_option_recipe_lines lock.
                    return ResultProblemMapper.Match(await svc.SetAsync(id, input, ct), ToModifierRecipeResult);
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("modifier_option_recipe_lines");

        // Product panels (sanal kategori)
        static IResult ToPanelResult(ProductPanel p) => Results.Ok(p);

        // Creates a panel from name and sort order; the returned ProductPanel entity is sent back
        // as it is.
        group.MapPost(
                "/panels",
                async (CreateProductPanelRequest req, CreateProductPanelService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(
                        await svc.ExecuteAsync(req.Name, req.SortOrder, ct),
                        ToPanelResult))
            .RequireAuthorization("Management")
            .LockedOnBranch("product_panels");

        // Update takes the same two fields plus the route id.
        group.MapPut(
                "/panels/{id:guid}",
                async (Guid id, UpdateProductPanelRequest req, UpdateProductPanelService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(
                        await svc.ExecuteAsync(id, req.Name, req.SortOrder, ct),
                        ToPanelResult))
            .RequireAuthorization("Management")
            .LockedOnBranch("product_panels");

        // Deleting a panel locks products as well as product_panels.
        group.MapDelete(
                "/panels/{id:guid}",
                async (Guid id, DeleteProductPanelService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.ExecuteAsync(id, ct), _ => Results.NoContent()))
            .RequireAuthorization("Management")
            .LockedOnBranch("product_panels", "products");

        // Assigning products to a panel locks only products, and success returns 204.
        group.MapPut(
                "/panels/{id:guid}/products",
                async (Guid id, SetProductPanelProductsRequest req, SetProductPanelProductsService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(
                        await svc.ExecuteAsync(id, req.ProductIds, ct),
                        _ => Results.NoContent()))
            .RequireAuthorization("Management")
            .LockedOnBranch("products");

        // Categories (management)
        static IResult ToCategoryResult(Category c) => Results.Ok(c);

        // All category writes lock the categories key. Create and update return the stored
        // Category through ToCategoryResult.
        group.MapPost(
                "/categories",
                async (CreateCategoryRequest req, CreateCategoryService svc, CancellationToken ct) =>
                {
                    var result = await svc.ExecuteAsync(req.Name, req.SortOrder, ct);
                    return ResultProblemMapper.Match(result, ToCategoryResult);
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("categories");

        group.MapPut(
                "/categories/{id:guid}",
                async (Guid id, UpdateCategoryRequest req, UpdateCategoryService svc, CancellationToken ct) =>
                {
                    var result = await svc.ExecuteAsync(id, req.Name, req.SortOrder, ct);
                    return ResultProblemMapper.Match(result, ToCategoryResult);
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("categories");

        // Category delete returns 204 on success.
        group.MapDelete(
                "/categories/{id:guid}",
                async (Guid id, DeleteCategoryService svc, CancellationToken ct) =>
                {
                    var result = await svc.ExecuteAsync(id, ct);
                    return ResultProblemMapper.Match(result, _ => Results.NoContent());
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("categories");

        // Management product grid with price, stock and tax data for the session branch and
        // resolved warehouse. Unlike the till list, it applies no timed pricing and no paging.
        group.MapGet(
                "/products/management",
                async (
                    IUnitOfWork uow,
                    IProductRepository repo,
                    IWarehouseRepository warehouses,
                    IPosSession session,
                    CancellationToken ct) => await ReadScope.ReadAsync(uow, async c =>
                    {
                        // Same warehouse fallback as the other product reads: session warehouse,
                        // then default warehouse, then Guid.Empty.
                        var wid = session.WarehouseId;
                        if (wid == Guid.Empty)
                        {
                            var wh = await warehouses.GetDefaultAsync(c);
                            wid = wh?.Id ?? Guid.Empty;
                        }
                        var rows = await repo.ListForManagementAsync(session.BranchId, wid, c);
                        // ProductManagementItemDto is built positionally, so the argument order
                        // must match its constructor. The rows are copied to a list inside the
                        // read scope.
                        return rows.Select(r => new ProductManagementItemDto(
                            r.Id, r.Sku, r.Name,
                            r.CategoryId, r.CategoryName,
                            r.UnitId, r.UnitCode,
                            r.TaxId, r.TaxRate, r.TaxInclusive,
                            r.Price, r.LastPurchasePrice,
                            r.ReorderLevel, r.StockQuantity,
                            r.IsActive, r.IsFixedPrice, r.ImageVersion,
                            r.IsWeighted, r.PluCode, r.PanelId, r.ConsumptionPolicy,
                            r.ManufacturerCode, r.Brand, r.FiscalSectionNo)).ToList();
                    }, ct))
            .RequireAuthorization("Management");

        // Inline edit of price, stock, reorder level, purchase price, tax and active flag in one
        // PATCH. The predicate given to LockedOnBranchWhen returns true for every request.
        group.MapPatch(
                "/products/{id:guid}/inline",
                async (Guid id, UpdateProductInlineRequest req, UpdateProductInlineService svc, CancellationToken ct) =>
                {
                    // The route id and the six body fields go into a single
                    // UpdateProductInlineInput.
                    var result = await svc.ExecuteAsync(
                        new UpdateProductInlineInput(id, req.Price, req.StockQuantity, req.ReorderLevel, req.PurchasePrice, req.TaxId, req.IsActive), ct);
                    // Success returns 204 with no body, as on the availability route.
                    return result.IsSuccess
                        ? Results.NoContent()
                        : ResultProblemMapper.ToProblem(result.Error);
                })
            .RequireAuthorization("Management")
            .LockedOnBranchWhen(_ => true, "products", "prices");

        // Full detail of one product by id, for Management only.
        group.MapGet(
                "/products/{id:guid}/detail",
                async (Guid id, GetProductDetailService svc, CancellationToken ct) =>
                {
                    var result = await svc.ExecuteAsync(id, ct);
                    return ResultProblemMapper.Match(result, d => Results.Ok(d));
                })
            .RequireAuthorization("Management");

        // Wraps the created or updated product id in ProductUpsertedResponse.
        static IResult ToProductIdResult(Guid id) => Results.Ok(
            new ProductUpsertedResponse(id));

        group.MapPost(
                "/products",
                async (UpsertProductRequest req, UpsertProductService svc, CancellationToken ct) =>
                {
                    // A null id makes the upsert a create; the PUT route passes the route id
                    // instead. Both constructions must follow UpsertProductInput's positional
                    // order.
                    var input = new UpsertProductInput(
                        null, req.Name, req.Sku, req.Description, req.CategoryId, req.UnitId,
                        req.TaxId, req.IsActive, req.Price, req.StockQuantity, req.Barcodes, req.IsFixedPrice, req.ReorderLevel, req.PluCode, req.IsWeighted, req.PanelId, req.PurchasePrice, req.ManufacturerCode, req.Brand);
                    var result = await svc.ExecuteAsync(input, ct);
                    // Create answers 200 with the id, not 201.
                    return ResultProblemMapper.Match(result, ToProductIdResult);
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("products", "prices");

        group.MapPut(
                "/products/{id:guid}",
                async (Guid id, UpsertProductRequest req, UpsertProductService svc, CancellationToken ct) =>
                {
                    // Same positional argument list as the POST route, with the route id in place
                    // of null.
                    var input = new UpsertProductInput(
                        id, req.Name, req.Sku, req.Description, req.CategoryId, req.UnitId,
                        req.TaxId, req.IsActive, req.Price, req.StockQuantity, req.Barcodes, req.IsFixedPrice, req.ReorderLevel, req.PluCode, req.IsWeighted, req.PanelId, req.PurchasePrice, req.ManufacturerCode, req.Brand);
                    var result = await svc.ExecuteAsync(input, ct);
                    // The inline lambda builds the same ProductUpsertedResponse as
                    // ToProductIdResult.
                    return ResultProblemMapper.Match(result, pid => Results.Ok(new ProductUpsertedResponse(pid)));
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("products", "prices");

        // Product delete locks products and prices, the same keys as create and update.
        group.MapDelete(
                "/products/{id:guid}",
                async (Guid id, DeleteProductService svc, CancellationToken ct) =>
                {
                    var result = await svc.ExecuteAsync(id, ct);
                    return ResultProblemMapper.Match(result, _ => Results.NoContent());
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("products", "prices");

        // The image routes answer with the image version from the service.
        static IResult ToProductImageResult(int version) => Results.Ok(new ProductImageResponse(version));

        // Uploads one product image as a form file. Antiforgery is disabled for the same
        // form-binding reason as on the CSV import.
        group.MapPost(
                "/products/{id:guid}/image",
                async (Guid id, IFormFile file, SetProductImageService svc, CancellationToken ct) =>
                {
                    // The allowlist is checked against the ContentType the client declared for the
                    // part. string[].Contains compares ordinally and case-sensitively, so
                    // "image/JPEG" is rejected.
                    string[] allowed = { "image/jpeg", "image/png", "image/webp" };
                    if (!allowed.Contains(file.ContentType))
                        return Results.Problem("Yalnız JPEG/PNG/WEBP yüklenebilir.", statusCode: 400, type: "validation", title: "Validation failed");
                    // The size must be from 1 to 2 * 1024 * 1024 = 2,097,152 bytes. An empty file
                    // fails with the same size message.
                    if (file.Length <= 0 || file.Length > 2 * 1024 * 1024)
                        return Results.Problem("Resim boyutu 2 MB'ı aşamaz.", statusCode: 400, type: "validation", title: "Validation failed");
                    // The upload stream stays open until SetAsync completes and is disposed when
                    // the handler returns.
                    await using var stream = file.OpenReadStream();
                    // The declared content type, already checked against the allowlist, is passed
                    // to the service together with the stream.
                    return ResultProblemMapper.Match(await svc.SetAsync(id, stream, file.ContentType, ct), ToProductImageResult);
                })
            .RequireAuthorization("Management")
            .LockedOnBranch("products")
            .DisableAntiforgery();

        // Clearing the image also returns a version through the same mapper.
        group.MapDelete(
                "/products/{id:guid}/image",
                async (Guid id, SetProductImageService svc, CancellationToken ct) =>
                    ResultProblemMapper.Match(await svc.ClearAsync(id, ct), ToProductImageResult))
            .RequireAuthorization("Management")
            .LockedOnBranch("products");

        // Image download needs only an authenticated user, as the group already requires; it is
        // not limited to Management.
        group.MapGet(
                "/products/{id:guid}/image",
                async (Guid id, IProductImageStore store, CancellationToken ct) =>
                {
                    // OpenAsync returns a nullable value that holds the stream and its content
                    // type.
                    var img = await store.OpenAsync(id, ct);
                    // Results.Stream takes over the stream and disposes it once the response is
                    // written. A null from the store becomes 404.
                    return img is null ? Results.NotFound() : Results.Stream(img.Value.Stream, img.Value.ContentType);
                })
            .RequireAuthorization();


        // Barcode lookup for the till. Like the SKU route, it first resolves a product id and then
        // loads the priced list item.
        group.MapGet(
                "/products/by-barcode/{code}",
                async (string code,
                    Guid? priceListId,
                    bool? includeInactive,
                    ClaimsPrincipal user,
                    IAuthorizationService authz,
                    IUnitOfWork uow,
                    IBarcodeRepository barcodes,
                    IProductRepository products,
                    IWarehouseRepository warehouses,
                    IPosSession session,
                    TimedPriceEngine timed,
                    IClock clock,
                    CancellationToken ct) =>
                {
                    // Same inactive-product gate as the product list: Management is required only
                    // when includeInactive is true.
                    var inactive = false;
                    if (includeInactive == true)
                    {
                        var auth = await authz.AuthorizeAsync(user, "Management");
                        if (!auth.Succeeded)
                        {
                            return StepUp.IsPinRequired(user)
                                ? StepUp.PinRequiredResult()
                                : Results.Forbid();
                        }

                        inactive = true;
                    }
                    return await ReadScope.ReadOptionalAsync(uow, async c =>
                    {
                        // The barcode lookup runs before any product or warehouse read.
                        var bc = await barcodes.GetByCodeAsync(code, c);
                        // An unknown barcode returns null before the warehouse lookup; the product
                        // itself is then loaded through the barcode's ProductId.
                        if (bc is null) return null;
                        // Same warehouse fallback as the product list: session warehouse, then
                        // default warehouse, then Guid.Empty.
                        var wid = session.WarehouseId;
                        if (wid == Guid.Empty)
                        {
                            var wh = await warehouses.GetDefaultAsync(c);
                            wid = wh?.Id ?? Guid.Empty;
                        }
                        // The price list and the inactive flag apply only in this second query,
                        // keyed by the barcode's ProductId.
                        var item = await products.GetListItemByIdAsync(bc.ProductId, priceListId, session.BranchId, wid, c, inactive);
                        // Timed pricing is applied as on the SKU route.
                        return await WithTimedPriceAsync(timed, clock, item, c);
                    }, ct);
                });

        // Lokal referans ürün tablosu.
        group.MapGet(
                "/reference/by-barcode/{barcode}",
                (string barcode, IUnitOfWork uow, IReferenceProductRepository refs, CancellationToken ct) =>
                    ReadScope.ReadOptionalAsync(uow, async c =>
                    {
                        // Reference entries are looked up by barcode alone, with no branch or
                        // warehouse.
                        var r = await refs.GetByBarcodeAsync(barcode, c);
                        // Six fields of the reference row are copied into the response; HasImage
                        // is passed through as stored.
                        return r is null ? null : new ReferenceProductResponse(r.Barcode, r.Name, r.Brand, r.CategoryHint, r.Quantity, r.HasImage);
                    }, ct));

        // Reference images are served by barcode from a separate store, with the same
        // authentication-only requirement as product images.
        group.MapGet(
                "/reference/by-barcode/{barcode}/image",
                async (string barcode, IReferenceImageStore store, CancellationToken ct) =>
                {
                    var img = await store.OpenAsync(barcode, ct);
                    // As with product images, the returned stream is disposed by Results.Stream
                    // after writing, and a null from the store becomes 404.
                    return img is null ? Results.NotFound() : Results.Stream(img.Value.Stream, img.Value.ContentType);
                })
            .RequireAuthorization();

        // Creates a catalog product from a reference entry. It needs both the Management policy
        // and the menu.publish capability, and it locks products and prices.
        group.MapPost(
                "/reference/by-barcode/{barcode}/materialize",
                async (string barcode, MaterializeProductRequest req, MaterializeReferenceProductService svc, CancellationToken ct) =>
                {
                    // The input combines the barcode from the route with price, unit, tax,
                    // category and stock quantity from the body.
                    var result = await svc.ExecuteAsync(new MaterializeReferenceProductInput(
                        barcode, req.Price, req.UnitId, req.TaxId, req.CategoryId, req.StockQuantity), ct);
                    // The explicit parameter type on the lambda fixes the success type of Match to
                    // ProductListItem.
                    return ResultProblemMapper.Match(result, (ProductListItem item) => Results.Ok(item));
                })
            .RequireAuthorization("Management")
            .RequireCapability("menu.publish")
            .LockedOnBranch("products", "prices");

        // Returning the builder lets startup chain further mappings.
        return app;
    }

    /// <summary>
    /// Shared by the SKU and barcode routes to price a single item.
    /// </summary>
    private static async Task<ProductListItem?> WithTimedPriceAsync(TimedPriceEngine timed,
        IClock clock, ProductListItem? item, CancellationToken ct)
    {
        // A null item short-circuits without calling the engine.
        if (item is null) return null;
        // The engine works on batches, so the single item is wrapped in a one-element array.
        // Reading list[0] relies on ApplyAsync returning one entry per input, in input order.
        var list = await timed.ApplyAsync(new[] { item }, clock.UtcNow, ct);
        // The engine's entry at index 0 is returned in place of the original item.
        return list[0];
    }

    /// <summary>
    /// Turns a comma-separated id list into Guids. Blank or missing input returns null, but input
    /// whose entries all fail to parse returns an empty list, not null. Unparsable entries and
    /// Guid.Empty are dropped silently, duplicates are kept, and only the first 200 valid ids
    /// survive. Example: "x, ,&lt;g1&gt;,&lt;g2&gt;" gives [g1, g2].
    /// </summary>
    private static List<Guid>? ParseIds(string? ids)
    {
        // Whitespace-only input such as " " returns null, so the repository receives null rather
        // than an empty list.
        if (string.IsNullOrWhiteSpace(ids)) return null;
        // Invalid entries are first mapped to Guid.Empty, so one Where removes them together with
        // literal empty Guids. Take(200) counts after that filter, so 250 entries with 100
        // unparsable ones still yield 150 ids.
        return ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => Guid.TryParse(x, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .Take(200)
            .ToList();
    }

    /// <summary>
    /// ContentJson is parsed into a JsonElement so the response carries the published menu as
    /// nested JSON instead of an escaped string. The parse runs on every read.
    /// </summary>
    private static object ToPublicationResponse(MenuPublication publication) => new
    {
        publication.Version,
        publication.PublishedAtUtc,
        publication.PublishedBy,
        publication.Note,
        publication.ContentHash,
        content = JsonSerializer.Deserialize<JsonElement>(publication.ContentJson)
    };
}
