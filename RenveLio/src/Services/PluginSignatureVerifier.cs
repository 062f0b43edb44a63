/*
 * Accepts a plugin DLL only if it passes two checks in order: WinVerifyTrust must report the
 * file's Authenticode signature as valid, and then the signing certificate's thumbprint must be in
 * the allowed set. Verification builds the WINTRUST structures in managed code, copies them into
 * unmanaged memory for the native call and frees them afterward. Each rejection is logged as a
 * warning and returns false.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace RenveLio.Services;

/// <summary>
/// Verifies Authenticode signatures on plugin DLLs, so only binaries signed
/// with an allowed certificate are accepted.
/// </summary>
internal static class PluginSignatureVerifier
{
  // Thumbprints of the signing certificates that are accepted.
  private static readonly
    HashSet<string>
    AllowedThumbprints =
      ["CD403FBF617EB61AA3F9C8FDF9FC26F4CC9E78D0"];
  
  /// <summary>
  /// Action GUID that selects the generic Authenticode verification policy in WinVerifyTrust.
  /// </summary>
  private static readonly Guid WintrustActionGenericVerifyV2 =
    new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
  
  /// <summary>
  /// Returns 0 when the file's signature verifies; any other value is an error code.
  /// </summary>
  [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
  private static extern int WinVerifyTrust(
    IntPtr hwnd,
    [MarshalAs(UnmanagedType.LPStruct)]
    Guid pgActionID,
    IntPtr pWVTData);
  
  /// <summary>
  /// Field order and types follow the native WINTRUST_FILE_INFO layout, and the path string is
  /// marshalled as a Unicode pointer.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct WINTRUST_FILE_INFO
  {
    public int cbStruct;
    public string pcwszFilePath;
    public IntPtr hFile;
    public IntPtr pgKnownSubject;
    
    public WINTRUST_FILE_INFO(string filePath)
    {
      // The native side reads cbStruct as the structure size, so it is taken from the marshalled
      // size rather than a constant.
      cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>();
      pcwszFilePath = filePath;
      hFile = IntPtr.Zero;
      pgKnownSubject = IntPtr.Zero;
    }
  }
  
  /// <summary>
  /// Sequential layout follows native WINTRUST_DATA; fields not set stay zero or null pointers.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct WINTRUST_DATA
  {
    public int cbStruct;
    public IntPtr pPolicyCallbackData;
    public IntPtr pSIPClientData;
    public uint dwUIChoice;
    public uint fdwRevocationChecks;
    public uint dwUnionChoice;
    public IntPtr pFile;
    public uint dwStateAction;
    public IntPtr hWVTStateData;
    public string pwszURLReference;
    public uint dwProvFlags;
    public uint dwUIContext;
    public IntPtr pSignatureSettings;
  }
  
  public static bool IsTrustedSignedAssembly(string filePath, ILogger logger)
  {
    // The signature is checked before the certificate is read, so a file with a broken or missing
    // signature is rejected before CreateFromSignedFile runs.
    var verifyResult = WinVerifyTrustForFile(filePath);
    if (verifyResult != 0)
    {
      logger.LogWarning("Skipping {File}: Authenticode verification failed (WinVerifyTrust={Result}).", filePath, verifyResult);
      return false;
    }
    
    X509Certificate2? cert;
    try
    {
      // Reads the signer certificate embedded in the file; if this throws, the catch below rejects
      // the file.
      var signer = X509Certificate.CreateFromSignedFile(filePath);
      cert = new X509Certificate2(signer);
    }
    catch (Exception ex)
    {
      logger.LogWarning(ex, "Skipping {File}: failed to read signing certificate.", filePath);
      return false;
    }
    
    // Removes spaces and upper-cases the thumbprint so it compares against the uppercase hex
    // entries in AllowedThumbprints.
    var thumbprint = cert.Thumbprint?.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
    // Only the leaf signing certificate is compared, so a valid signature from a certificate
    // outside the set is still rejected.
    if (thumbprint == null || !AllowedThumbprints.Contains(thumbprint))
    {
      logger.LogWarning("Skipping {File}: signed by untrusted certificate (thumbprint {Thumbprint}).", filePath, thumbprint ?? "<null>");
      return false;
    }
    
    return true;
  }
  
  /// <summary>
  /// Runs WinVerifyTrust with the generic Authenticode policy on the file;
  /// a result of 0 means the signature is trusted.
  /// </summary>
  private static int WinVerifyTrustForFile(string filePath)
  {
    var fileInfo = new WINTRUST_FILE_INFO(filePath);
    var wintrustData = new WINTRUST_DATA
    {
      cbStruct = Marshal.SizeOf<WINTRUST_DATA>(),
      dwUIChoice = 2,                    // WTD_UI_NONE
      fdwRevocationChecks = 1,           // WTD_REVOKE_WHOLECHAIN
      dwUnionChoice = 1,                 // WTD_CHOICE_FILE
      dwStateAction = 0,                 // WTD_STATEACTION_IGNORE
      dwProvFlags = 0x00000020           // WTD_REVOCATION_CHECK_END_CERT
    };
    
    var fileInfoPtr = IntPtr.Zero;
    var wintrustDataPtr = IntPtr.Zero;
    try
    {
      // Allocated before WINTRUST_DATA so its pointer can be placed in pFile before that structure
      // is copied out.
      fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
      // fDeleteOld is false because the fresh allocation holds no earlier structure to free.
      Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
      wintrustData.pFile = fileInfoPtr;
      
      wintrustDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
      Marshal.StructureToPtr(wintrustData, wintrustDataPtr, false);
      
      // No window handle is passed, and with the UI choice set to none no dialog is shown.
      return WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, wintrustDataPtr);
    }
    finally
    {
      // A zero pointer means the block was never allocated, for example when an earlier
      // AllocHGlobal threw.
      if (fileInfoPtr != IntPtr.Zero)
      {
        // DestroyStructure frees the unmanaged copy of the path string made by StructureToPtr
        // before the block itself is freed.
        Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
        Marshal.FreeHGlobal(fileInfoPtr);
      }
      if (wintrustDataPtr != IntPtr.Zero)
      {
        // Frees any unmanaged string fields held by the WINTRUST_DATA copy before releasing its
        // block.
        Marshal.DestroyStructure<WINTRUST_DATA>(wintrustDataPtr);
        Marshal.FreeHGlobal(wintrustDataPtr);
      }
    }
  }
}
