using System;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Mvc;
using System.Web.Security;
using SeldaLix.VoipStatus.Models;

namespace SeldaLix.VoipStatus.Controllers
{
    /// <summary>
    /// Sign-up, sign-in and sign-out of tenants. The forms cookie holds the tenant's e-mail, which
    /// MvcApplication.FormsAuthentication_OnAuthenticate turns into the tenant's principal.
    /// </summary>
    public class AccountController : Controller
    {
        public ActionResult Register()
        {
            return View(new LoginViewModel());
        }

        [HttpPost]
        public ActionResult Register(LoginViewModel model)
        {
            if (string.IsNullOrEmpty(model.Email) || model.Email != model.ConfirmEmail)
            {
                ModelState.AddModelError("ConfirmEmail", "The emails do not match");
            }
            if (string.IsNullOrEmpty(model.Password) || model.Password != model.ConfirmPassword)
            {
                ModelState.AddModelError("ConfirmPassword", "The passwords do not match");
            }
            using (var db = new VoipStatusDatabase())
            {
                if (ModelState.IsValid && db.SystemTenants.Any(x => x.Email == model.Email))
                {
                    ModelState.AddModelError("Email", "This email is already registered");
                }
                if (!ModelState.IsValid)
                {
                    return View(model);
                }
                db.SystemTenants.Add(new SystemTenant
                {
                    Email = model.Email,
                    PasswordHash = HashPassword(model.Password),
                    // the first tenant owns the system
                    IsOwnerOfSystem = !db.SystemTenants.Any(),
                    RegisteredAtUtc = DateTime.UtcNow,
                    RegisteredFromIp = Request.UserHostAddress,
                    RegisteredFromReferrer = Request.UrlReferrer?.ToString(),
                });
                db.SaveChanges();
            }
            FormsAuthentication.SetAuthCookie(model.Email, model.RememberMe);
            return RedirectToAction("Index", "TestNodes");
        }

        public ActionResult Login(string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View(new LoginViewModel());
        }

        [HttpPost]
        public ActionResult Login(LoginViewModel model, string returnUrl)
        {
            using (var db = new VoipStatusDatabase())
            {
                var systemTenant = db.SystemTenants.SingleOrDefault(x => x.Email == model.Email);
                if (systemTenant == null || model.Password == null || !VerifyPassword(model.Password, systemTenant.PasswordHash))
                {
                    ModelState.AddModelError("", "Invalid email or password");
                    ViewBag.ReturnUrl = returnUrl;
                    return View(model);
                }
                systemTenant.LastActiveAtUtc = DateTime.UtcNow;
                db.SaveChanges();
            }
            FormsAuthentication.SetAuthCookie(model.Email, model.RememberMe);
            if (Url.IsLocalUrl(returnUrl))
            {
                return Redirect(returnUrl);
            }
            return RedirectToAction("Index", "TestNodes");
        }

        public ActionResult LogOff()
        {
            FormsAuthentication.SignOut();
            return RedirectToAction("Index", "Home");
        }

        /// <summary>
        /// PBKDF2 (SHA-1, 10000 rounds): base64 of 16 bytes salt followed by 32 bytes hash.
        /// </summary>
        public static string HashPassword(string password)
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                return Convert.ToBase64String(salt.Concat(pbkdf2.GetBytes(32)).ToArray());
            }
        }

        public static bool VerifyPassword(string password, string passwordHash)
        {
            var bytes = Convert.FromBase64String(passwordHash);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, bytes.Take(16).ToArray(), 10000))
            {
                return pbkdf2.GetBytes(32).SequenceEqual(bytes.Skip(16));
            }
        }
    }
}
