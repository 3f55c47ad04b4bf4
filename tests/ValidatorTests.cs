/*
 * Tests Validator.MakeRequest, which runs a function with a server certificate callback installed,
 * returns the result and removes the callback afterward. Failures are rethrown unchanged, or
 * passed to a handler with default returned. Inside a call, the callback rejects a fresh
 * certificate bearing the pinned subject but accepts other subjects unless chain errors are
 * reported.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Fabric.Internal.Editor.Net;
using Xunit;

public class ValidatorTests
{
    /// <summary>
    /// Builds a one-day self-signed certificate with the given subject and asks the installed
    /// callback to judge it, so it must run inside MakeRequest, where the callback is non-null.
    /// </summary>
    private static bool Check(string subject, SslPolicyErrors errors)
    {
        using var key = RSA.Create(2048);
        var cert = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        return ServicePointManager.ServerCertificateValidationCallback(null, cert, null, errors);
    }

    [Fact]
    public void ReturnsValueOrRethrowsFailureAndUninstalls()
    {
        Assert.True(Validator.MakeRequest(() => ServicePointManager.ServerCertificateValidationCallback != null));
        var failure = new InvalidOperationException();
        Assert.Same(failure, Assert.Throws<InvalidOperationException>(() => Validator.MakeRequest<int>(() => throw failure)));
        // The callback is still null after the throw, so it is removed on failure too.
        Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
    }

    [Fact]
    public void HandsFailureToHandlerAndReturnsDefault()
    {
        Exception seen = null;
        var failure = new InvalidOperationException();
        Assert.Null(Validator.MakeRequest<string>(() => throw failure, e => seen = e));
        Assert.Same(failure, seen);
        Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
    }

    [Fact]
    public void PinnedNameIsJudgedByFingerprintOthersByChain()
    {
        var pinned = (string)typeof(Validator).GetField("CommonName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Validator.MakeRequest(() =>
        {
            Assert.False(Check(pinned, SslPolicyErrors.None));
            Assert.True(Check("CN=localhost", SslPolicyErrors.None));
            Assert.False(Check("CN=localhost", SslPolicyErrors.RemoteCertificateChainErrors));
            return 0;
        });
    }
}
