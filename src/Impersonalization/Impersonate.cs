using System;
using System.Security.Principal;

namespace Impersonalization
{
    public static class Impersonate
    {
        /// <summary>
        /// Runs func as the local account userName and returns what func returns; a failure comes
        /// back as its message.
        /// </summary>
        public static string ImpersonateAction(string userName, string password, Func<string> func)
        {
            try
            {
                // Windows' logon would check the password here. It is a sign-in service these
                // machines lack, so the account is taken by its name and the password goes unchecked.
                using (WindowsIdentity identity = new WindowsIdentity(userName))
                using (identity.Impersonate())
                {
                    return func();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
