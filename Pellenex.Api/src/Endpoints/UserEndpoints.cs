/*
 * Serves user administration under /api/v1/users, and every route is behind the Management policy.
 * The list route reads inside ReadScope. Create, update, PIN reset and delete go through their
 * services and are marked LockedOnBranch("users"). After a successful update, PIN reset or delete,
 * the user's UserStateCache entry is invalidated and remember-login tokens are revoked, although
 * an update revokes tokens only when it deactivates the user. The unlock-pin and remember-tokens
 * routes first load the target's role in a short transaction that is always rolled back. They then
 * check AdminAccessRules against the caller before acting.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Identity;
using Pellenex.Domain.Common;

namespace Pellenex.Api.Endpoints;

public static class UserEndpoints
{
    public static IEndpointRouteBuilder MapUserEndpoints(this IEndpointRouteBuilder app)
    {
        var grp = app.MapGroup("/api/v1/users").RequireAuthorization("Management");

        grp.MapGet("/management", async (IUnitOfWork uow, IUserRepository repo, CancellationToken ct) =>
            await ReadScope.ReadAsync(uow, async c =>
            {
                var users = await repo.ListAsync(c);
                // The response shows only whether a PIN is set, as a boolean, and never exposes
                // the hash itself.
                return users.Select(u => new UserManagementResponse(
                    u.Id, u.FullName, u.Username, u.Role, u.IsActive, u.PinHash is not null, u.CanEnterStock)).ToList();
            }, ct));

        grp.MapPost("/management", async (CreateUserRequest req, CreateUserService svc, CancellationToken ct) =>
        {
            var result = await svc.ExecuteAsync(req.FullName, req.Username, req.Role, req.Pin, ct, req.CanEnterStock);
            return ResultProblemMapper.Match(result, id => Results.Ok(new UserUpsertedResponse(id)));
        })
        .LockedOnBranch("users");

        grp.MapPut("/management/{id:guid}", async (
            Guid id,
            UpdateUserRequest req,
            UpdateUserService svc,
            Pellenex.Api.Auth.UserStateCache states,
            RememberLoginService remember,
            CancellationToken ct) =>
        {
            var result = await svc.ExecuteAsync(id, req.FullName, req.Username, req.Role, req.IsActive, ct, req.CanEnterStock);
            // Session side effects run only on success, so a failed update leaves cached state and
            // tokens untouched.
            if (result.IsSuccess)
            {
                // Güncel rol/aktiflik aktif oturumlara hemen yansısın; pasifleştirilen kullanıcının
                // uzun ömürlü oturumları da düşsün (hesap donduruldu → oturumlar da geçersiz).
                states.Invalidate(id);
                // A change of role or name drops only the cached state; remember tokens are
                // revoked only when the user is set inactive.
                if (!req.IsActive)
                {
                    await remember.RevokeAllForUserAsync(id, ct);
                }
            }
            return ResultProblemMapper.Match(result, _ => Results.NoContent());
        })
        .LockedOnBranch("users");

        grp.MapPost("/management/{id:guid}/reset-pin", async (Guid id, ResetUserPinRequest req, ResetUserPinService svc, UserStateCache states, RememberLoginService remember, CancellationToken ct) =>
        {
            var result = await svc.ExecuteAsync(id, req.Pin, ct);
            if (result.IsSuccess)
            {
                // PIN değişti: eski PIN'le açılmış oturumlar düşsün (parola sıfırlamaya eşdeğer).
                states.Invalidate(id);
                // Unlike update, a PIN reset always revokes the long-lived tokens, whatever the
                // user's active flag is.
                await remember.RevokeAllForUserAsync(id, ct);
            }
            return ResultProblemMapper.Match(result, _ => Results.NoContent());
        })
        .LockedOnBranch("users");

        grp.MapDelete("/management/{id:guid}", async (Guid id, DeleteUserService svc, UserStateCache states, RememberLoginService remember, CancellationToken ct) =>
        {
            var result = await svc.ExecuteAsync(id, ct);
            if (result.IsSuccess)
            {
                // A deleted user's cached state and remember tokens are cleared the same way as
                // after a PIN reset.
                states.Invalidate(id);
                await remember.RevokeAllForUserAsync(id, ct);
            }
            return ResultProblemMapper.Match(result, _ => Results.NoContent());
        })
        .LockedOnBranch("users");

        grp.MapPost("/management/{id:guid}/unlock-pin", async (
                Guid id,
                ICurrentUser caller,
                IUnitOfWork uow,
                IUserRepository users,
                PinAttemptGuard guard,
                CancellationToken ct) =>
        {
            // The transaction exists only to read the target's role; nothing is written.
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            UserRole? targetRole;
            try
            {
                var user = await users.GetByIdAsync(id, ct);
                // An unknown id leaves targetRole null, and AdminAccessRules.Check receives that
                // null.
                targetRole = user?.Role;
            }
            finally
            {
                // Rolling back in finally closes the transaction even when the lookup throws.
                await uow.RollbackAsync(ct);
            }
            // The access check runs after the rollback, so no transaction stays open while the
            // response is built.
            var denial = AdminAccessRules.Check(caller, targetRole);
            if (denial is not null)
            {
                return Results.Problem(detail: denial.Message, statusCode: StatusCodes.Status403Forbidden, title: "Forbidden");
            }
            // The PIN-attempt lockout is cleared only after the caller passes the role check
            // against the target.
            guard.UnlockUser(id);
            return Results.NoContent();
        });

        grp.MapDelete("/management/{id:guid}/remember-tokens", async (
                Guid id,
                RememberLoginService svc,
                ICurrentUser caller,
                IUnitOfWork uow,
                IUserRepository users,
                CancellationToken ct) =>
        {
            // Uses the same read-then-rollback role lookup as unlock-pin, so both routes apply
            // identical access rules.
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            UserRole? targetRole;
            try
            {
                var user = await users.GetByIdAsync(id, ct);
                targetRole = user?.Role;
            }
            finally
            {
                await uow.RollbackAsync(ct);
            }
            var denial = AdminAccessRules.Check(caller, targetRole);
            if (denial is not null)
            {
                return Results.Problem(detail: denial.Message, statusCode: StatusCodes.Status403Forbidden, title: "Forbidden");
            }
            var revoked = await svc.RevokeAllForUserAsync(id, ct);
            // Returns whatever RevokeAllForUserAsync reported, wrapped in an anonymous object
            // under the key revoked.
            return Results.Ok(new { revoked });
        });

        return app;
    }
}
