/*
 * Downloads the URL in the first argument through Validator.MakeRequest, printing the body or the
 * failure message.
 */
#:project ../src/Validator.csproj
#:property NoWarn=SYSLIB0014
using System.Net;
using Fabric.Internal.Editor.Net;

var body = Validator.MakeRequest(() => new WebClient().DownloadString(args[0]),
    e => Console.WriteLine("Failed: " + e.Message));
if (body != null) Console.Write(body);
