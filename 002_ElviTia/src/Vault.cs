/*
 * Stores, reads and deletes single string values in the Windows Credential Manager through
 * advapi32 calls, keyed by a target name that defaults to the Target constant. Save checks a key
 * and SaveSession checks a JSON object, and both then go through Store. Store writes the value as
 * UTF-8 bytes, and Load decodes those bytes again. Every call passes type 1 and flags 0, so
 * writes, reads and deletes address the same entries.
 */
namespace ElviTia;

public static class Vault
{
    const string Target = "ElviTia/OpenAI";
    /// <summary>
    /// The native calls marshal this record by position, so its field order and the Unicode charset
    /// must match the credential record that CredWriteW and CredReadW expect.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    struct Credential { public uint Flags, Type; public string TargetName, Comment; public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten; public uint CredentialBlobSize; public nint CredentialBlob; public uint Persist, AttributeCount; public nint Attributes; public string TargetAlias, UserName; }
    [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint="CredWriteW", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern bool Write(ref Credential c, uint f);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint="CredReadW", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern bool Read(string target, uint type, uint flags, out nint c);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint="CredFree")] static extern void CredFree(nint p);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint="CredDeleteW", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern bool DeleteCredential(string target, uint type, uint flags);
    public static void Delete(string target)
    {
        // Error 1168 is the same code Load treats as "no entry". It is ignored here, so deleting
        // an absent target succeeds; any other failure throws with its Win32 code.
        if (!DeleteCredential(target, 1, 0) && System.Runtime.InteropServices.Marshal.GetLastWin32Error() != 1168) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
    }
    public static void Save(string key, string target = Target)
    {
        // After trimming, the value must be 20 to 2000 characters long with no whitespace inside.
        // The message names an API key only when the target is the default one.
        key=key.Trim(); if(key.Length<20||key.Length>2000||key.Any(char.IsWhiteSpace)) throw new ArgumentException(target==Target?"Enter a valid OpenAI API key.":"Account session could not be saved securely.");
        Store(key,target);
    }
    /// <summary>
    /// Unlike Save, the JSON is not trimmed. Parse throws on malformed text, and a root that is an
    /// array or a scalar is rejected.
    /// </summary>
    public static void SaveSession(string json,string target){ if(string.IsNullOrWhiteSpace(target))throw new ArgumentException("A session target is required."); using var d=System.Text.Json.JsonDocument.Parse(json); if(d.RootElement.ValueKind!=System.Text.Json.JsonValueKind.Object)throw new ArgumentException("Invalid account session."); Store(json,target); }
    static void Store(string value, string target)
    {
        // The limit counts UTF-8 bytes, not characters. Example: 2000 ASCII characters are 2000
        // bytes and pass, while 2000 two-byte characters are 4000 bytes and throw here, although
        // Save accepted their length.
        if(System.Text.Encoding.UTF8.GetByteCount(value)>2560) throw new ArgumentException("The account session exceeds Windows secure storage capacity. Sign in again or contact support.");
        var data=System.Text.Encoding.UTF8.GetBytes(value); var ptr=System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
        // Whether or not the write succeeds, the finally block overwrites the unmanaged buffer
        // with zeros byte by byte before freeing it, and clears the managed array.
        try{
            System.Runtime.InteropServices.Marshal.Copy(data,0,ptr,data.Length);
            var c=new Credential{Type=1,TargetName=target,CredentialBlobSize=(uint)data.Length,CredentialBlob=ptr,Persist=2,UserName=Environment.UserName};
            if(!Write(ref c,0)) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error(),"Cannot save key to Windows Credential Manager.");
        } finally { for(int i=0;i<data.Length;i++)System.Runtime.InteropServices.Marshal.WriteByte(ptr,i,0); System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr); Array.Clear(data); }
    }
    public static string? Load(string target = Target)
    {
        if(!Read(target,1,0,out var p)) { int e=System.Runtime.InteropServices.Marshal.GetLastWin32Error(); return e==1168?null:throw new System.ComponentModel.Win32Exception(e,"Cannot read Windows Credential Manager.");}
        // The blob is copied into managed memory before CredFree releases the native record, and
        // the temporary byte array is cleared after decoding.
        try{var c=System.Runtime.InteropServices.Marshal.PtrToStructure<Credential>(p); var data=new byte[(int)c.CredentialBlobSize]; System.Runtime.InteropServices.Marshal.Copy(c.CredentialBlob,data,0,data.Length); try{return System.Text.Encoding.UTF8.GetString(data);} finally{Array.Clear(data);}}
        finally{CredFree(p);}
    }
}
