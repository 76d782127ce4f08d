// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws off Windows.
// It hands the work on to ASP.NET Core data protection, whose keys belong to the current user. It is
// compiled only beside CloudClient.cs off Windows (the tests); the Windows app uses the real one.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private static readonly IDataProtector protector = DataProtectionProvider.Create("GalraLio").CreateProtector("session");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => protector.Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => protector.Unprotect(encryptedData);
}
