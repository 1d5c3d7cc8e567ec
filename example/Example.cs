/*
 * Signs in through Authentication with the given credentials and URL and prints the account facts
 * it keeps, then signs in again through Authentication_OLD and prints whether that succeeded.
 */
using System;
using VelteRel;

namespace Example
{
    // Example.exe USER PASSWORD URL: signs in to the current API at URL, then to the legacy API.
    public class Program
    {
        public static void Main(string[] args)
        {
            // The three arguments are read by position, so fewer than three throws
            // IndexOutOfRangeException before any sign-in.
            string user = args[0], password = args[1], url = args[2];

            Authentication.Authenticate(user, password, "Example", "1.0", url);

            Console.WriteLine($"Zoho account id: {Authentication.ZohoAccountId}");
            Console.WriteLine($"Zoho contact id: {Authentication.ZohoContactId}");
            Console.WriteLine($"BIMPro user: {Authentication.IsBIMProUser}");
            Console.WriteLine($"HangerWorks user: {Authentication.IsHangerWorksUser}");

            string loginData = new LoginData { Application = "Example", VersionNumber = "1.0" }.Serialize();
            // The legacy call takes no URL; the application name and version reach it only inside
            // the serialized LoginData.
            bool legacy = Authentication_OLD.Authenticate(user, password, loginData);

            Console.WriteLine($"Legacy sign-in: {legacy}, authenticated: {Authentication_OLD.IsAuthenticated()}");
        }
    }
}
