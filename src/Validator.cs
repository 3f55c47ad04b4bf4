/*
 * Pins TLS server certificates for requests run through MakeRequest: a process-wide validation
 * callback is added before the request delegate runs and removed afterward, even when it fails.
 * While the callback is installed, a certificate whose subject starts with the wildcard name is
 * accepted only if its hash is in the set, whatever policy errors are reported. Any other
 * certificate passes only when there are no errors.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Fabric.Internal.Editor.Net
{
    public class Validator
    {
        private static readonly HashSet<string> ValidCertificates =
            new HashSet<string>
            {
                "C466A888234B4CE1B296AAFE5D3B58F68DEE02F9",
            };

        private const string CommonName = "CN=*.crashlytics.com";

        private static bool ValidationCallback(object sender, X509Certificate cert, X509Chain chain,
            SslPolicyErrors errors)
        {
            if (cert.Subject.StartsWith(CommonName))
            {
                return ValidCertificates.Contains(cert.GetCertHashString());
            }

            return errors == SslPolicyErrors.None;
        }

        private static void InstallValidationCallback()
        {
            ServicePointManager.ServerCertificateValidationCallback += ValidationCallback;
        }

        private static void UninstallValidationCallback()
        {
            ServicePointManager.ServerCertificateValidationCallback -= ValidationCallback;
        }

        public static T MakeRequest<T>(Func<T> request)
        {
            // The default handler rethrows the failure, and because it uses throw e the
            // exception's stack trace starts again from this lambda.
            return MakeRequest(request, e => { throw e; });
        }

        public static T MakeRequest<T>(Func<T> request, Action<Exception> onFailure)
        {
            T value = default(T);

            try
            {
                InstallValidationCallback();
                value = request();
            }
            catch (Exception e)
            {
                onFailure(e);
            }
            finally
            {
                UninstallValidationCallback();
            }

            // When the request fails and onFailure returns without throwing, the caller receives
            // default(T).
            return value;
        }
    }
}
