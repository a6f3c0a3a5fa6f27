/*
 * Sends a phone number to a verification endpoint, then checks a code for that number, both over
 * one shared HttpClient. Each method builds its endpoint from AppLicensing.ServerBase plus an
 * action query, posts a JSON body and logs the request and response through
 * AppLicensing.LogToFile. It then parses the reply as JSON. A call returns true only when the
 * reply's root has an ok property that is true; any other reply, or any exception, returns false.
 * The send is awaited, while VerifyCode waits synchronously on the same client.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace vellefen
{
    public class Twillio
    {
        /// <summary>
        /// Static, so both methods and every call post through this one instance.
        /// </summary>
        static readonly HttpClient client = new HttpClient();

        // Send verification code to phone number
        public static async Task<bool> SendVerificationCodeAsync(string phoneNumber)
        {
            try
            {
                // The action query picks the operation; VerifyCode posts to the same base with
                // action=verify_code.
                string apiUrl = $"{AppLicensing.ServerBase("https://verify.example/api/index.php")}?action=send_verification_code";
                AppLicensing.LogToFile($"[Twillio] Sending verification code to: {phoneNumber}");
                AppLicensing.LogToFile($"[Twillio] Request URL: {apiUrl}");

                var requestBody = new { phone_number = phoneNumber };
                string jsonString = JsonSerializer.Serialize(requestBody);
                AppLicensing.LogToFile($"[Twillio] Request JSON: {jsonString}");
                using var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                // The status code is logged but not checked, so success rests on the body alone.
                // An error status whose body has ok true still returns true, and a body that is
                // not JSON makes Parse throw into the catch.
                using var response = await client.PostAsync(apiUrl, content);
                string responseContent = await response.Content.ReadAsStringAsync();
                
                AppLicensing.LogToFile($"[Twillio] Response Status: {response.StatusCode}");
                AppLicensing.LogToFile($"[Twillio] Response JSON: {responseContent}");
                Console.WriteLine($"Send verification code response: {responseContent}");

                using var jsonDocument = JsonDocument.Parse(responseContent);

                // GetBoolean throws if ok is present but is not a JSON boolean, for example the
                // string "true", and the catch then turns that into false.
                if (jsonDocument.RootElement.TryGetProperty("ok", out var okElement) && okElement.GetBoolean())
                {
                    AppLicensing.LogToFile($"[Twillio] Verification code sent successfully to {phoneNumber}");
                    return true;
                }
                else
                {
                    // Only an error object that carries a message is logged. A reply with no
                    // error, or an error without a message, still returns false but logs no
                    // reason.
                    if (jsonDocument.RootElement.TryGetProperty("error", out var error) &&
                        error.TryGetProperty("message", out var messageElement))
                    {
                        string? errorMessage = messageElement.GetString();
                        AppLicensing.LogToFile($"[Twillio] Error sending verification code: {errorMessage}");
                        Console.WriteLine($"Error sending verification code: {errorMessage}");
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and parse errors all end here, so callers get false
                // without learning which one happened.
                AppLicensing.LogToFile($"[Twillio] Exception sending verification code: {ex.Message}");
                AppLicensing.LogToFile($"[Twillio] Stack trace: {ex.StackTrace}");
                Console.WriteLine($"Error sending verification code: {ex.Message}");
                return false;
            }
        }

        // Verify code
        public static bool VerifyCode(string phoneNumber, string code)
        {
            try
            {
                string apiUrl = $"{AppLicensing.ServerBase("https://verify.example/api/index.php")}?action=verify_code";
                AppLicensing.LogToFile($"[Twillio] Verifying code for: {phoneNumber}");
                AppLicensing.LogToFile($"[Twillio] Request URL: {apiUrl}");

                var requestBody = new { phone_number = phoneNumber, code = code };
                string jsonString = JsonSerializer.Serialize(requestBody);
                // The logged JSON puts a placeholder in place of the code; the real code goes only
                // into the request body serialized above.
                AppLicensing.LogToFile($"[Twillio] Request JSON: {JsonSerializer.Serialize(new { phone_number = phoneNumber, code = "[redacted]" })}");
                using var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                // Result blocks the calling thread until the post and the body read finish. A
                // failure in either arrives wrapped in an AggregateException, which the catch
                // below also handles.
                using var response = client.PostAsync(apiUrl, content).Result;
                string responseContent = response.Content.ReadAsStringAsync().Result;
                
                AppLicensing.LogToFile($"[Twillio] Response Status: {response.StatusCode}");
                AppLicensing.LogToFile($"[Twillio] Response JSON: {responseContent}");
                Console.WriteLine($"Verify code response: {responseContent}");

                using var jsonDocument = JsonDocument.Parse(responseContent);    

                // Same rule as the send: ok must be present and true.
                if (jsonDocument.RootElement.TryGetProperty("ok", out var okElement) && okElement.GetBoolean())
                {
                    AppLicensing.LogToFile($"[Twillio] Code verified successfully for {phoneNumber}");
                    return true;
                }
                else
                {
                    if (jsonDocument.RootElement.TryGetProperty("error", out var error) &&
                        error.TryGetProperty("message", out var messageElement))
                    {
                        string? errorMessage = messageElement.GetString();
                        AppLicensing.LogToFile($"[Twillio] Error verifying code: {errorMessage}");
                        Console.WriteLine($"Error verifying code: {errorMessage}");
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                AppLicensing.LogToFile($"[Twillio] Exception verifying code: {ex.Message}");
                AppLicensing.LogToFile($"[Twillio] Stack trace: {ex.StackTrace}");
                Console.WriteLine($"Error verifying code: {ex.Message}");
                return false;
            }
        }

    }
}
