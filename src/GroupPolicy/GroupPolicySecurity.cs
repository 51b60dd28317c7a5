/*
 * Checks a license XML stored under the policy registry key and whether the current machine meets
 * the restrictions it lists. Initialize must succeed first: it reads license_xml from HKLM,
 * falling back to HKCU, and parses it into m_xmlDocument, which ValidLicenseKey and
 * ValidateMachine both read. ValidLicenseKey removes the Hash element from that shared document
 * before checking the RSA signature over what remains. ValidateMachine then checks each
 * restriction section the license contains. Each public check logs any exception and returns false
 * instead of throwing.
 */
using System;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Net;
using System.Runtime.InteropServices;
using SelleTra;

namespace GroupPolicy
{
    public class GroupPolicySecurity
    {
        /// <summary>
        /// Wraps the parsed license, and every query is an XPath relative to the root element. The
        /// address, domain and server getters assume the matching Has... method returned true. If
        /// the child is absent, SelectSingleNode returns null and reading InnerText throws, which
        /// ValidateMachine's catch turns into false.
        /// </summary>
        private class GroupPolicyXml
        {
            private const string k_windowsAuthenticationDomain = "WindowsAuthenticationDomain";
            private const string k_iPv4 = "IPv4";
            private const string k_smtpDomain = "SmtpDomain";
            private const string k_exchangeServer = "ExchangeServer";
            private const int k_versionNumber = 1;            // update to version number from .rgs file
            private readonly XmlDocument m_document;
            private XmlElement m_root;

            public GroupPolicyXml(string xml)
            {
                // LoadXml throws XmlException on malformed text, and Initialize catches it and
                // returns false.
                m_document = new XmlDocument();
                m_document.LoadXml(xml);
                m_root = m_document.DocumentElement;
            }

            public string RemoveWhitespace()
            {
                // Builds the exact text the signature covers: whitespace between tags is dropped
                // and whitespace inside text content is kept, so "<a>\n  <b>1</b>\n</a>" becomes
                // "<a><b>1</b></a>". Call it only after RemoveSignedHash, or the Hash element
                // would be part of the text.
                String documentToCheck = m_document.OuterXml;
                System.Text.RegularExpressions.Regex whitespaceExpression = new System.Text.RegularExpressions.Regex(@">\s*<");
                documentToCheck = whitespaceExpression.Replace(documentToCheck, @"><");
                return documentToCheck.Trim();
            }

            public string RemoveSignedHash()
            {
                // Returns the Hash text and detaches the node from m_document, so a second call
                // finds nothing and returns the empty string.
                string result = String.Empty;
                XmlNode hashNode = m_root.SelectSingleNode("Hash");
                if (hashNode != null)
                {
                    result = hashNode.InnerText;
                    m_root.RemoveChild(hashNode);
                }
                return result;
            }

            public bool HasIPv4Info()
            {
                XmlNode node = m_root.SelectSingleNode(k_iPv4);
                return (node != null);
            }

            public bool HasWindowsDomainInfo()
            {
                XmlNode node = m_root.SelectSingleNode(k_windowsAuthenticationDomain);
                return (node != null);
            }

            public bool HasSmtpDomainInfo()
            {
                XmlNode node = m_root.SelectSingleNode(k_smtpDomain);
                return (node != null);
            }

            public bool HasExchangeServerInfo()
            {
                XmlNode node = m_root.SelectSingleNode(k_exchangeServer);
                return (node != null);
            }

            public string FirstAddress
            {
                get
                {
                    // The "//" step matches a StartAddress at any depth under the IPv4 child, not
                    // only a direct child; the other getters search the same way.
                    XmlNode node = m_root.SelectSingleNode(String.Format("{0}//StartAddress", k_iPv4));
                    return node.InnerText;
                }
            }
            public string LastAddress
            {
                get
                {
                    XmlNode node = m_root.SelectSingleNode(String.Format("{0}//EndAddress", k_iPv4));
                    return node.InnerText;
                }
            }
            public string WindowsDomainName
            {
                get
                {
                    XmlNode node = m_root.SelectSingleNode(String.Format("{0}//WindowsDomain", k_windowsAuthenticationDomain));
                    return node.InnerText;
                }
            }
            public string SmtpDomainName
            {
                get
                {
                    XmlNode node = m_root.SelectSingleNode(String.Format("{0}//Domain", k_smtpDomain));
                    return node.InnerText;
                }
            }
            public string ExchangeServer
            {
                get
                {
                    XmlNode node = m_root.SelectSingleNode(String.Format("{0}//Server", k_exchangeServer));
                    return node.InnerText;
                }
            }
        }

        /// <summary>
        /// Public key in .NET RSAKeyValue XML that ValidLicenseKey imports; a different key set
        /// through PublicSecurityKey only takes effect if it is set before ValidLicenseKey runs.
        /// </summary>
        private string m_publicSecurityKey = @"
            <RSAKeyValue><Modulus>rFvjq+dB3Umzd/ZVTwErPGl6tvm5qpXfEYXrofAC6xlS9X57FwVu1Rxknm8GDzy7bsrHMKC1+dzc2BvbFW8MEs3y6oA9xi5JoiTnIm3ziqeDZsQ6u71DNZ08V0Zy2CBv7aaWy5+IAlaSS49T2ZBqUR9npdRpAB2uMJz0IQkVK/E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Gets or sets the public key.
        /// </summary>
        /// <value>The public key.</value>
        public String PublicSecurityKey
        {
            get { return m_publicSecurityKey; }
            set { m_publicSecurityKey = value; }
        }

        private const string k_publicSecurityKey = @"
            <RSAKeyValue><Modulus>rFvjq+dB3Umzd/ZVTwErPGl6tvm5qpXfEYXrofAC6xlS9X57FwVu1Rxknm8GDzy7bsrHMKC1+dzc2BvbFW8MEs3y6oA9xi5JoiTnIm3ziqeDZsQ6u71DNZ08V0Zy2CBv7aaWy5+IAlaSS49T2ZBqUR9npdRpAB2uMJz0IQkVK/E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Size used to create the RSA provider before the public key is imported over it.
        /// </summary>
        private const int k_currentBitStrength = 1024; // XML: Important, set this to be the bit size you expect

        private const int ErrorSuccess = 0;

        private GroupPolicyXml m_xmlDocument;

        /// <summary>
        /// With a null server name it queries the local computer, and the name buffer it allocates
        /// has to be released with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        extern static int NetGetJoinInformation(String server, out IntPtr domain, out NetJoinStatus status);

        [DllImport("Netapi32.dll", SetLastError = true)]
        static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Numbered to match the join status codes that NetGetJoinInformation reports;
        /// GetJoinedDomain only reads a name for 2 and 3.
        /// </summary>
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined = 1,
            NetSetupWorkgroupName = 2,
            NetSetupDomainName = 3
        }

        /// <summary>
        /// Initializes the GroupPolicySecurity class by parsing the entire xml RegistryKey.  
        /// If the entire thing is present then use the new xml data to initialize the public 
        /// key because it has changed (Since the old key was valid, because it wouldn't exist 
        /// without it)
        /// </summary>
        /// <returns>bool based on success</returns>
        public bool Initialize()
        {
            try
            {
                string xmlDoc = GetLicenseXml();
                // Null or empty means neither hive holds a license, so
                // GroupPolicyPreferences.CheckSecurity stops here before the other checks
                // dereference m_xmlDocument.
                if (string.IsNullOrEmpty(xmlDoc))
                {
                    return false;
                }

                m_xmlDocument = new GroupPolicyXml(xmlDoc);

                return true;
            }
            catch (Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, "Initializing Public Security Key", e);
            }

            return false;
        }

        /// <summary>
        /// Verifies that the license key is correctly signed
        /// </summary>
        /// <returns>true if the license is signed</returns>
        public bool ValidLicenseKey()
        {
            // The order matters: the hash is detached, the remaining XML is compacted, its UTF-16
            // bytes are SHA1-hashed and the hash is checked against the signature. If Initialize
            // did not succeed, m_xmlDocument is null and the resulting exception yields false. A
            // missing Hash gives an empty signature, which also ends in false, either from
            // VerifyHash or from the catch.
            try
            {
                // Ready to decrypt stuff?
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(k_currentBitStrength);
                rsa.FromXmlString(m_publicSecurityKey);

                // remove signedHash node then remove all whitespace
                string signedHash = m_xmlDocument.RemoveSignedHash();
                string signingString = m_xmlDocument.RemoveWhitespace();

                byte[] bytesSignedHash = Convert.FromBase64String(signedHash);

                // Constructs a SHA1 Hash from authorizationString
                UnicodeEncoding ByteConverter = new UnicodeEncoding();
                // UnicodeEncoding with default settings gives little-endian UTF-16 without a byte
                // order mark, so the signature only verifies if the signer hashed the same bytes.
                using (SHA1Managed sha1 = new SHA1Managed())
                {
                    byte[] bytesToHash = ByteConverter.GetBytes(signingString);
                    byte[] hash = sha1.ComputeHash(bytesToHash);

                    // Is the hash for signingSttring from data given properly signed?
                    bool isKeySigned = rsa.VerifyHash(hash,
                                                        CryptoConfig.MapNameToOID("SHA1"),
                                                        bytesSignedHash);

                    if (isKeySigned)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, "ValidLicenseKey", e);
            }
            return false;
        }

        private uint ConvertStringToIPLongBackwards(string ipAddressString)
        {
            IPAddress ipAddress = IPAddress.Parse(ipAddressString);
            byte[] ipAddressBytes = ipAddress.GetAddressBytes();

            uint result = ((uint)ipAddressBytes[0]) << 24;
            result += ((uint)ipAddressBytes[1]) << 16;
            result += ((uint)ipAddressBytes[2]) << 8;
            result += ipAddressBytes[3];

            return result;
        }

        /// <summary>
        /// Converts an IP4 address to long. This returns a long that is reverse to HTTP format, 
        /// but which may be correct for .Net use (I can't remember precisely).
        /// Tired of undocumented feature where string converter seems to be inconsistent.
        /// Little endianness, I suppose.
        /// </summary>
        /// <param name="oIP">Network-ordered IP.</param>
        /// <returns>Host-ordered long.</returns>
        private static uint IPAddressToLongBackwards(IPAddress oIP)
        {
            // Uses the same packing as ConvertStringToIPLongBackwards, so local addresses compare
            // directly against the license range.
            byte[] byteIP = oIP.GetAddressBytes();

            uint result = ((uint)byteIP[0]) << 24;
            result += ((uint)byteIP[1]) << 16;
            result += ((uint)byteIP[2]) << 8;
            result += byteIP[3];
            return result;
        }

        private bool CheckIPAddress(string firstAddressString, string lastAddressString)
        {
            string hostName = Dns.GetHostName();
            IPHostEntry localMachineInfo = Dns.GetHostEntry(hostName);

            long firstIPAddr = ConvertStringToIPLongBackwards(firstAddressString);
            long lastIPAddr = ConvertStringToIPLongBackwards(lastAddressString);

            foreach (IPAddress ipAddress in localMachineInfo.AddressList)
            {
                uint results = IPAddressToLongBackwards(ipAddress);
                if (results >= firstIPAddr && results <= lastIPAddr)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the domain name, or the workgroup name, since status 2 is accepted too. It
        /// returns an empty string when the machine is unjoined, the status is unknown or the call
        /// fails. The finally block frees the buffer even if marshalling throws.
        /// </summary>
        public static string  GetJoinedDomain()
        {
            
            int err = ErrorSuccess;
            string domainName = null;
            IntPtr pDomain = IntPtr.Zero;
            NetJoinStatus status = new NetJoinStatus();

            try
            {
                err = NetGetJoinInformation(null, out pDomain, out status);

                if (err == ErrorSuccess)
                {
                    if (status == NetJoinStatus.NetSetupDomainName ||
                       status == NetJoinStatus.NetSetupWorkgroupName)
                    {
                        domainName = Marshal.PtrToStringAuto(pDomain);
                    }
                }
            }
            finally
            {
                if (pDomain != IntPtr.Zero)
                {
                    NetApiBufferFree(pDomain);
                }
            }
            if (domainName == null)
            {
                domainName = "";
            }
            return domainName;
        }

        /// <summary>
        /// Compares the names case-insensitively by lowering both, so "CORP" matches "corp". A
        /// workgroup with the same name also matches.
        /// </summary>
        private bool CheckWindowsDomain(string domainName)
        {
            string currentDomain = GetJoinedDomain();

            return (currentDomain.ToLower().Equals(domainName.ToLower()));
        }

        private bool CheckSmtpDomain(string domainName)
        {
            return true;
        }

        private bool CheckExchangeServer(string domainName)
        {
            return true;
        }

        /// <summary>
        /// Each restriction section present in the license must pass, and absent sections impose
        /// nothing, so a license with none of them passes. A missing child element, an unparsable
        /// address or a DNS failure is caught below and gives false.
        /// </summary>
        public bool ValidateMachine()
        {
            
            try
            {
                if (m_xmlDocument.HasIPv4Info())
                {
                    if (!CheckIPAddress(m_xmlDocument.FirstAddress, m_xmlDocument.LastAddress))
                    {
                        return false;
                    }
                }

                if (m_xmlDocument.HasWindowsDomainInfo())
                {
                    if (!CheckWindowsDomain(m_xmlDocument.WindowsDomainName))
                    {
                        return false;
                    }
                }

                if (m_xmlDocument.HasSmtpDomainInfo())
                {
                    if (!CheckSmtpDomain(m_xmlDocument.SmtpDomainName))
                    {
                        return false;
                    }
                }

                if (m_xmlDocument.HasExchangeServerInfo())
                {
                    if (!CheckExchangeServer(m_xmlDocument.ExchangeServer))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, "ValidateMachine", e);
            }
            return false;
        }

        /// <summary>
        /// HKLM wins. HKCU is read only when HKLM has no non-empty value, and null is returned when
        /// neither has one.
        /// </summary>
        private string GetLicenseXml()
        {
            String opAddRegKeyPath = @"Software\Policies\Alvavik\Alvavik Sidebar\Licensing";
            String opAddValueName = @"license_xml";

            string xmlLicense = ReadRegValue(Registry.LocalMachine, opAddRegKeyPath, opAddValueName);
            if (!string.IsNullOrEmpty(xmlLicense))
            {
                return xmlLicense;
            }

            xmlLicense = ReadRegValue(Registry.CurrentUser, opAddRegKeyPath, opAddValueName);
            if (!string.IsNullOrEmpty(xmlLicense))
            {
                return xmlLicense;
            }

            return null;
        }

        /// <summary>
        /// Returns null when the key is missing, the string when the value is present, and an empty
        /// string when the value is missing or reading fails. A non-string value such as a DWORD
        /// makes the cast throw, which is logged and gives an empty string.
        /// </summary>
        private string ReadRegValue(RegistryKey hive, string keyPath, string valueName)
        {
            try
            {
                using (RegistryKey rk = hive.OpenSubKey(keyPath))
                {
                    if (rk == null)
                    {
                        return null;
                    }

                    object o = rk.GetValue(valueName);
                    if (o != null)
                    {
                        return (string)o;
                    }

                }   // using
            }
            catch (Exception e)
            {

                AlvavikLogger.WriteException(Level.Exception, "Can't read license from HKLM", e);
            }

            return String.Empty;
        }

    }
}
