/*
 * Runs a cookie instruction by reading its raw variable values in list order. Name, Value, Domain
 * and Expiration fill fields, while the Type variable triggers its action with whatever fields
 * have been read by then, so it must come after the ones it needs. Create, Delete and Update
 * continue through the remaining variables; Get and Verify return at once. Without a Type variable
 * that parses as an action, nothing runs and Passed is returned.
 */
using Cyvovel.Infra.Data.Enums;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using PlayerLogic.Interfaces.WebPlayer;
using System;
using System.Collections.Generic;

namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// Defines the cookie instruction player class.
    /// </summary>
    public class CookieInstructionPlayer : ICookieInstructionPlayer
    {
        /// <summary>
        /// The cookie fields are reset at the start of each Play call; the variables dictionary is
        /// cleared and reused by GetCookie.
        /// </summary>
        private readonly Dictionary<string, string> cyvovelVariables = new Dictionary<string, string>();
        /// <summary>
        /// These fields carry values between the loop in Play and the action helpers and are reset
        /// at the start of each call.
        /// </summary>
        private string cookieName = string.Empty;
        private string cookieValue = string.Empty;
        private string cookieDomain = string.Empty;
        private DateTime cookieExpiration;

        /// <summary>
        /// Plays the specified web instruction using the specified web automation integrator.
        /// </summary>
        /// <param name="webInstruction">The web instruction.</param>
        /// <param name="webAutomationIntegrator">The web automation integrator.</param>
        /// <returns>A WebInstructionPlayerResult.</returns>
        public WebInstructionPlayerResult Play(PlayableScriptWebInstruction webInstruction, IWebAutomationIntegrator webAutomationIntegrator)
        {

            cookieName = string.Empty;
            cookieValue = string.Empty;
            cookieDomain = string.Empty;
            // Expiration stays DateTime.MinValue when it is absent or does not parse.
            cookieExpiration = default(DateTime);

            foreach (PlayableScriptVariable variable in webInstruction.Variables)
            {
                switch (variable.Name)
                {
                    case "Name":
                        cookieName = variable.Value;
                        break;
                    case "Value":
                        cookieValue = variable.Value;
                        break;
                    case "Domain":
                        cookieDomain = variable.Value;
                        break;
                    case "Expiration":
                        // TryParse uses the current culture; an unparseable value is ignored.
                        if (!DateTime.TryParse(variable.Value, out var dateTime))
                        {
                            break;
                        }

                        cookieExpiration = dateTime;
                        break;
                    case "Type":
                        // This overload is case-sensitive, so "create" does not parse, and the
                        // action is silently skipped.
                        if (Enum.TryParse<CookieActionType>(variable.Value, out var actionType))
                        {
                            // Every action except Create requires an existing cookie for the
                            // current name and domain, so Verify's own check below repeats this
                            // one.
                            if (actionType != CookieActionType.Create && !webAutomationIntegrator.VerifyCookieExists(cookieName, cookieDomain))
                            {
                                return new WebInstructionPlayerResult(InstructionRunStatus.Blocked, "Cookie not found", ErrorCodes.RuntimeError_CookieNotFound);
                            }
                            // Several Type variables would run several actions in sequence, each
                            // with the fields read up to that point.
                            switch (actionType)
                            {
                                case CookieActionType.Create:
                                    CreateCookie(webAutomationIntegrator);
                                    break;
                                case CookieActionType.Get:
                                    return GetCookie(webAutomationIntegrator);
                                case CookieActionType.Delete:
                                    DeleteCookie(webAutomationIntegrator);
                                    break;
                                case CookieActionType.Verify:
                                    return VerifyCookieExists(webAutomationIntegrator);
                                case CookieActionType.Update:
                                    UpdateCookie(webAutomationIntegrator);
                                    break;
                            }
                        }
                        break;
                }
            }

            return new WebInstructionPlayerResult(InstructionRunStatus.Passed);
        }

        private void CreateCookie(IWebAutomationIntegrator webAutomationIntegrator)
        {
            webAutomationIntegrator.CreateCookie(cookieName, cookieValue, cookieDomain, cookieExpiration);
        }

        private WebInstructionPlayerResult GetCookie(IWebAutomationIntegrator webAutomationIntegrator)
        {
            OpenQA.Selenium.Cookie cookie = webAutomationIntegrator.GetCookie(cookieName, cookieDomain);
            cyvovelVariables.Clear();
            // The Value variable is used as the key under which the cookie's value is returned,
            // not as a value. For example, Value "myVar" yields an entry mapping "myVar" to the
            // cookie's value. The same dictionary instance is cleared and handed out on each Get.
            cyvovelVariables[cookieValue] = cookie.Value;

            return new WebInstructionPlayerResult(InstructionRunStatus.Passed) { CyvovelVariables = cyvovelVariables };
        }

        private void DeleteCookie(IWebAutomationIntegrator webAutomationIntegrator)
        {
            webAutomationIntegrator.DeleteCookie(cookieName, cookieDomain);
        }

        private WebInstructionPlayerResult VerifyCookieExists(IWebAutomationIntegrator webAutomationIntegrator)
        {
            if (!webAutomationIntegrator.VerifyCookieExists(cookieName, cookieDomain)) 
            {
                return new WebInstructionPlayerResult(InstructionRunStatus.Blocked, "Cookie not found", ErrorCodes.RuntimeError_CookieNotFound);
            }

            return new WebInstructionPlayerResult(InstructionRunStatus.Passed);
        }

        private void UpdateCookie(IWebAutomationIntegrator webAutomationIntegrator)
        {
            // Expiration is not passed on an update.
            webAutomationIntegrator.UpdateCookie(cookieName, cookieValue, cookieDomain);
        }
    }
}
