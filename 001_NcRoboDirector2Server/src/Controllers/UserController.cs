using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using NcRoboDirector2.Server.Data;
using NcRoboDirector2.Server.Models;
using NcRoboDirector2.Server.Models.Requests;
using NcRoboDirector2.Server.Services;
using NcRoboDirector2.Server.Extensions;

namespace NcRoboDirector2.Server.Controllers
{
    /// <summary>
    /// Handles user related actions like sign in & out
    /// or changes in authorization.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.ControllerBase" />
    [Route("api/user")]
    [ApiController]
    public class UserController : ControllerBase
    {
        private readonly IUserEventsService m_userEventsService;
        private readonly UserManager<User> m_userManager;
        private readonly SignInManager<User> m_signInManager;
        private readonly AuthenticationOptions m_authenticationOptions;
        private readonly ILockStateService m_lockStateService;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserController"/> class.
        /// </summary>
        /// <param name="userManager">The user manager.</param>
        /// <param name="signInManager">A helper for managing signing in users.</param>
        /// <param name="userEventsService">The user events service.</param>
        /// <param name="authenticationOptions">The authentication options.</param>
        public UserController(UserManager<User> userManager, SignInManager<User> signInManager, IUserEventsService userEventsService, IOptionsSnapshot<AuthenticationOptions> authenticationOptions, ILockStateService lockStateService)
        {
            m_userEventsService = userEventsService;
            m_userManager = userManager;
            m_signInManager = signInManager;
            // Read once here. IOptionsSnapshot yields a per-request value, so a configuration
            // change applies from the next request on.
            m_authenticationOptions = authenticationOptions.Value;
            m_lockStateService = lockStateService;
        }

        /// <summary>
        /// Attempts to sign in the given user if the provided credentials are correct.
        /// </summary>
        /// <param name="loginRequest">The serialized user data.</param>
        /// <returns>The roles the user is allowed to use.</returns>
        [AllowAnonymous]
        [HttpPost("login")]
        public async Task<IActionResult> Login(UserModel loginRequest)
        {
            var user = await m_userManager.FindByNameAsync(loginRequest.UserName);
            // An account with no password yet is let in without checking the supplied one.
            // ChangePassword later adds its first password.
            if (user == null || (await m_userManager.HasPasswordAsync(user) && !await m_userManager.CheckPasswordAsync(user, loginRequest.Password))) {
                // user may be null if the username doesnt exist
                // or if the password is incorrect.
                // never tell the user which of them is wrong
                return new UnauthorizedResult();
            }

            // if there is already an active session of the user it gets removed
            await m_userEventsService.RemoveConnectionWithMessage(user.UserName, LogoutReason.ConcurrentLogin);

            // change the stamp that identifies this user's claims
            // this change ensures that a later authentication does not reuse
            // an old identity.
            await m_userManager.UpdateSecurityStampAsync(user);
            // Signing in after the stamp change means the new cookie carries the fresh stamp.
            // isPersistent false issues a session cookie.
            await m_signInManager.SignInAsync(user, isPersistent: false);
            // The header only informs the client. For example, a LoginExpiration of 30 at 12:00
            // UTC gives 12:30 UTC.
            var sessionExpirationDate = DateTimeOffset.UtcNow.AddMinutes(m_authenticationOptions.LoginExpiration);
            HttpContext.AddSessionExpiresUtcHeaders(sessionExpirationDate);
            return new OkObjectResult(await m_userManager.GetRolesAsync(user));
        }

        /// <summary>
        /// Signs out the user.
        /// </summary>
        [Authorize("WithoutChangedPassword")]
        [HttpPost("logout")]
        public async Task<IActionResult> Logout()
        {
            // The hub connection is dropped before the cookie is cleared. The call returns void
            // and is not awaited.
            m_userEventsService.RemoveConnection(User.Identity.Name);
            await m_signInManager.SignOutAsync();
            return new OkResult();
        }

        /// <summary>
        /// Changes the user's password.
        /// </summary>
        /// <param name="request">The request containing the old and new password.</param>
        [Authorize("WithoutChangedPassword")]
        [HttpPost("changePassword")]
        public async Task<IActionResult> ChangePassword([FromBody]ChangePasswordRequest request)
        {
            // The two passwords are compared with ordinal string equality, before the user is
            // loaded.
            if (request.CurrentPassword == request.NewPassword) {
                return new BadRequestObjectResult("New password must be different from current password.");
            }
            var user = await m_userManager.GetUserAsync(HttpContext.User);
            IdentityResult result;
            // Without an existing password the current one is never checked, and a first password
            // is simply added.
            if (await m_userManager.HasPasswordAsync(user)) {
                result = await m_userManager.ChangePasswordAsync(user, request.CurrentPassword, request.NewPassword);
            } else {
                result = await m_userManager.AddPasswordAsync(user, request.NewPassword);
            }
            if (result.Succeeded) {
                // The first successful change grants AuthorizedUser. The sign-in is refreshed so
                // the new role reaches this session's cookie without a new login.
                if (!await m_userManager.IsInRoleAsync(user, "AuthorizedUser")) {
                    await m_userManager.AddToRoleAsync(user, "AuthorizedUser");
                    await m_signInManager.RefreshSignInAsync(user);
                }
                return new OkObjectResult(await m_userManager.GetRolesAsync(user));
            } else {
                return new BadRequestObjectResult(result.Errors.Select(e => e.Description));
            }
        }

        /// <summary>
        /// Gets the authorization roles of the authenticated user.
        /// </summary>
        [Authorize("WithoutChangedPassword")]
        [HttpGet("roles")]
        public async Task<IActionResult> GetRoles()
        {
            var user = await m_userManager.GetUserAsync(HttpContext.User);
            // An unresolved user yields an empty role list rather than an error.
            return new OkObjectResult(user != null ? await m_userManager.GetRolesAsync(user) : new string[0]);
        }

        /// <summary>
        /// Gets a value indicating whether the server is in a state 
        /// which prevents all remote users from using the server API.
        /// </summary>
        [HttpGet("isRemoteLocked")]
        [AllowAnonymous]
        public async Task<IActionResult> GetIsRemoteLocked()
        {
            // Anonymous so a client can learn of the lock before signing in.
            return new OkObjectResult(m_lockStateService.Locked);
        }

        /// <summary>
        /// Gets a value indicating whether the existing user with the specified username has no password yet.
        /// </summary>
        /// <param name="username">The username.</param>
        [HttpGet("hasPassword")]
        [AllowAnonymous]
        public async Task<IActionResult> GetHasPassword([FromQuery]string username)
        {
            if (string.IsNullOrWhiteSpace(username)) {
                return new BadRequestObjectResult("An username needs to be provided.");
            }
            var user = await m_userManager.FindByNameAsync(username);
            if (user == null) {
                return new BadRequestObjectResult($"A user with the name '{username}' does not exist.");
            }
            // Negated: true means the user has no password yet. This matches the summary rather
            // than the method name.
            return new OkObjectResult(!await m_userManager.HasPasswordAsync(user));
        }
    }
}
