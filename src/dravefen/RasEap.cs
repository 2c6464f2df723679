/*
 * Stores a user name and password as EAP MSCHAPv2 sign-in data on a RAS dial-up entry.
 * SetCredentials parses the fixed settings XML into an MSXML node through LoadXmlNode, and EAP
 * Host turns that node into a configuration blob. It then builds the credentials XML with
 * CredentialsXml and converts it into a credentials blob, a step that needs the configuration blob
 * as input. RasSetEapUserData saves that blob for the named entry. Every native blob and COM
 * pointer obtained along the way is released in one finally block.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace dravefen;

public static class RasEap
{
    /// <summary>
    /// Type 26 is MSCHAPv2. It must match the Type elements in both XML strings and the method
    /// struct passed to every EAP Host call.
    /// </summary>
    private const byte EapTypeMsChapV2 = 26;
    /// <summary>
    /// LoadXmlNode queries the parsed document for this interface, because the EAP Host conversion
    /// calls take a DOM node pointer.
    /// </summary>
    private static Guid IID_IXMLDOMNode = new Guid("2933BF80-7B36-11d2-B20E-00C04F983E60");
    /// <summary>
    /// Vendor, vendor type and author are all zero. UseWinLogonCredentials is false, so the
    /// credentials saved by SetCredentials are used instead of the Windows logon.
    /// </summary>
    private const string ConfigXml =
        "<EapHostConfig xmlns=\"http://www.microsoft.com/provisioning/EapHostConfig\">" +
        "<EapMethod><Type xmlns=\"http://www.microsoft.com/provisioning/EapCommon\">26</Type>" +
        "<VendorId xmlns=\"http://www.microsoft.com/provisioning/EapCommon\">0</VendorId>" +
        "<VendorType xmlns=\"http://www.microsoft.com/provisioning/EapCommon\">0</VendorType>" +
        "<AuthorId xmlns=\"http://www.microsoft.com/provisioning/EapCommon\">0</AuthorId></EapMethod>" +
        "<Config xmlns=\"http://www.microsoft.com/provisioning/EapHostConfig\">" +
        "<Eap xmlns=\"http://www.microsoft.com/provisioning/BaseEapConnectionPropertiesV1\">" +
        "<Type>26</Type>" +
        "<EapType xmlns=\"http://www.microsoft.com/provisioning/MsChapV2ConnectionPropertiesV1\">" +
        "<UseWinLogonCredentials>false</UseWinLogonCredentials></EapType></Eap></Config></EapHostConfig>";

    /// <summary>
    /// Sequential layout mirrors the native struct, so the field order and types must stay as they
    /// are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EAP_TYPE
    {
        public byte type;
        public uint dwVendorId;
        public uint dwVendorType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EAP_METHOD_TYPE
    {
        public EAP_TYPE eapType;
        public uint dwAuthorId;
    }

    /// <summary>
    /// The error record EAP Host allocates when a conversion fails; only its reason and root
    /// cause text are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EAP_ERROR
    {
        public uint dwWinError;
        public EAP_METHOD_TYPE type;
        public uint dwReasonCode;
        public Guid rootCauseGuid;
        public Guid repairGuid;
        public Guid helpLinkGuid;
        public string? pRootCauseString;
        public string? pRepairString;
    }

    [DllImport("eappcfg.dll", EntryPoint = "EapHostPeerConfigXml2Blob")]
    private static extern int EapHostPeerConfigXml2Blob(
        int dwFlags,
        IntPtr pConfigDoc,
        out int pdwSizeOfConfigOut,
        out IntPtr ppConfigOut,
        ref EAP_METHOD_TYPE pEapMethodType,
        out IntPtr ppEapError);

    [DllImport("eappcfg.dll", EntryPoint = "EapHostPeerCredentialsXml2Blob")]
    private static extern int EapHostPeerCredentialsXml2Blob(
        int dwFlags,
        IntPtr pCredentialsDoc,
        int dwSizeOfConfigIn,
        IntPtr pConfigIn,
        out int pdwSizeOfCredentialsBlob,
        out IntPtr ppCredentialsBlob,
        ref EAP_METHOD_TYPE pEapMethodType,
        out IntPtr ppEapError);

    [DllImport("eappcfg.dll", EntryPoint = "EapHostPeerFreeMemory")]
    private static extern void EapHostPeerFreeMemory(IntPtr pData);

    [DllImport("eappcfg.dll", EntryPoint = "EapHostPeerFreeErrorMemory")]
    private static extern void EapHostPeerFreeErrorMemory(IntPtr pEapError);

    [DllImport("rasapi32.dll", EntryPoint = "RasSetEapUserData", CharSet = CharSet.Unicode)]
    private static extern int RasSetEapUserData(
        IntPtr hToken,
        string? lpszPhonebook,
        string lpszEntry,
        IntPtr pbEapData,
        int dwSizeofEapData);

    /// <summary>
    /// Returns null on success. Otherwise it returns the failing call's name and code as
    /// "Name=code", followed by EAP Host's reason code and root cause when it gave an error record,
    /// or an exception's message.
    /// </summary>
    public static string? SetCredentials(string entryName, string username, string password)
    {
        // Every handle starts at zero so the finally block frees only what was actually obtained.
        IntPtr configNode = IntPtr.Zero;
        IntPtr credentialsNode = IntPtr.Zero;
        IntPtr config = IntPtr.Zero;
        IntPtr credentials = IntPtr.Zero;
        IntPtr eapError = IntPtr.Zero;

        try
        {
            var eap = new EAP_METHOD_TYPE
            {
                eapType = new EAP_TYPE { type = EapTypeMsChapV2 },
                dwAuthorId = 0
            };

            configNode = LoadXmlNode(ConfigXml);
            // The configuration blob and its size are kept because the credentials conversion
            // below consumes them.
            int err = EapHostPeerConfigXml2Blob(0, configNode, out int configSize, out config, ref eap, out eapError);
            if (err != 0)
            {
                return $"EapHostPeerConfigXml2Blob={err}" + EapErrorText(eapError);
            }

            credentialsNode = LoadXmlNode(CredentialsXml(username, password));
            err = EapHostPeerCredentialsXml2Blob(0, credentialsNode, configSize, config, out int credentialsSize, out credentials, ref eap, out eapError);
            if (err != 0)
            {
                return $"EapHostPeerCredentialsXml2Blob={err}" + EapErrorText(eapError);
            }

            // The size passed here is the byte count EAP Host reported for the credentials blob.
            err = RasSetEapUserData(IntPtr.Zero, null, entryName, credentials, credentialsSize);
            return err == 0 ? null : $"RasSetEapUserData={err}";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            // Both blobs were allocated by EAP Host, so they go back through its own free
            // function.
            if (config != IntPtr.Zero)
            {
                EapHostPeerFreeMemory(config);
            }

            if (credentials != IntPtr.Zero)
            {
                EapHostPeerFreeMemory(credentials);
            }

            // A failed conversion's error record has its own free function.
            if (eapError != IntPtr.Zero)
            {
                EapHostPeerFreeErrorMemory(eapError);
            }

            // These releases balance the reference each node pointer carries from its
            // QueryInterface call in LoadXmlNode.
            if (configNode != IntPtr.Zero)
            {
                Marshal.Release(configNode);
            }

            if (credentialsNode != IntPtr.Zero)
            {
                Marshal.Release(credentialsNode);
            }
        }
    }

    private static string EapErrorText(IntPtr eapError)
    {
        if (eapError == IntPtr.Zero)
        {
            return "";
        }

        var error = Marshal.PtrToStructure<EAP_ERROR>(eapError);
        return $" ({error.dwReasonCode}: {error.pRootCauseString})";
    }

    /// <summary>
    /// SecurityElement.Escape turns XML special characters into entities, so "a&lt;b" is inserted
    /// as "a&amp;lt;b" and cannot break the markup. LogonDomain is left empty.
    /// </summary>
    private static string CredentialsXml(string username, string password)
    {
        return
            "<EapHostUserCredentials xmlns=\"http://www.microsoft.com/provisioning/EapHostUserCredentials\" " +
            "xmlns:eapCommon=\"http://www.microsoft.com/provisioning/EapCommon\" " +
            "xmlns:baseEap=\"http://www.microsoft.com/provisioning/BaseEapMethodUserCredentials\">" +
            "<EapMethod><eapCommon:Type>26</eapCommon:Type><eapCommon:AuthorId>0</eapCommon:AuthorId></EapMethod>" +
            "<Credentials xmlns:eapUser=\"http://www.microsoft.com/provisioning/EapUserPropertiesV1\" " +
            "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
            "xmlns:baseEap=\"http://www.microsoft.com/provisioning/BaseEapUserPropertiesV1\" " +
            "xmlns:MsChapV2=\"http://www.microsoft.com/provisioning/MsChapV2UserPropertiesV1\">" +
            "<baseEap:Eap><baseEap:Type>26</baseEap:Type><MsChapV2:EapType>" +
            "<MsChapV2:Username>" + SecurityElement.Escape(username) + "</MsChapV2:Username>" +
            "<MsChapV2:Password>" + SecurityElement.Escape(password) + "</MsChapV2:Password>" +
            "<MsChapV2:LogonDomain></MsChapV2:LogonDomain></MsChapV2:EapType></baseEap:Eap></Credentials></EapHostUserCredentials>";
    }

    /// <summary>
    /// Creates an MSXML 6 document by ProgID, which throws if it is not registered. Setting async
    /// to false makes loadXML finish parsing before it returns.
    /// </summary>
    private static IntPtr LoadXmlNode(string xml)
    {
        object doc = Activator.CreateInstance(Type.GetTypeFromProgID("Msxml2.DOMDocument.6.0", true)!)!;
        ((dynamic)doc).async = false;
        if (!(bool)((dynamic)doc).loadXML(xml))
        {
            throw new InvalidOperationException(
                "EAP XML parse failed: " + (string)((dynamic)doc).parseError.reason);
        }

        // GetIUnknownForObject adds a reference, which the finally block drops. The node returned
        // by QueryInterface keeps its own reference for the caller.
        IntPtr unknown = Marshal.GetIUnknownForObject(doc);
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, IID_IXMLDOMNode, out IntPtr node));
            return node;
        }
        finally
        {
            Marshal.Release(unknown);
        }
    }
}
