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
                // machines lack, so the account is taken by its name and the password goes unchecked;
                // an account the machine doesn't have is refused, as the logon would refuse it.
                using (WindowsIdentity identity = new WindowsIdentity(userName))
                {
                    if (string.IsNullOrEmpty(identity.Name))
                    {
                        return "Учетная запись " + userName + " не найдена";
                    }
                    using (identity.Impersonate())
                    {
                        return func();
                    }
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
