using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;

using Microsoft.Win32.SafeHandles;


namespace EncryptDecryptStream1
{
    /// <summary>
    /// Обертка Win32 функций из crypt32.dll
    /// </summary>
    public class Win32
    {

        #region Константы и структуры

        //Команды для Declare
        public const int X509_ASN_ENCODING = 0x00000001;
        /// <summary>
        /// Combined with X509_ASN_ENCODING to form the message encoding type 0x00010001.
        /// </summary>
        public const int PKCS_7_ASN_ENCODING = 0x00010000;
        public const Int32 CMSG_SIGNED = 2;
        public const Int32 CMSG_ENVELOPED = 3; 
        public const Int32 CMSG_DETACHED_FLAG = 0x00000004;
        public const Int32 AT_KEYEXCHANGE = 1;
        public const Int32 AT_SIGNATURE = 2;
        public const String szOID_OIWSEC_sha1 = "1.3.14.3.2.26";
        /// <summary>
        /// GOST 28147-89 content encryption OID. It is assigned to
        /// ContentEncryptionAlgorithm.pszObjId.
        /// </summary>
        public const string szOID_CP_GOST_GOST89 = "1.2.643.2.2.21"; 
        public const Int32 CMSG_CTRL_VERIFY_SIGNATURE = 1;
        public const Int32 CMSG_CERT_PARAM = 12;
        public const Int32 CMSG_SIGNER_CERT_INFO_PARAM = 7;
        public const Int32 CERT_STORE_PROV_MSG = 1;
        public const Int32 CERT_CLOSE_STORE_FORCE_FLAG = 0x00000001;
        
        public const Int32 CRYPT_ACQUIRE_CACHE_FLAG = 0X00000001;
        public const Int32 CRYPT_ACQUIRE_USE_PROV_INFO_FLAG = 0X00000002;
        public const Int32 CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 0X00000004;
        public const Int32 CRYPT_ACQUIRE_SILENT_FLAG = 0X00000040;

        /// <summary>
        /// Declared as a struct, so passing it by ref marshals a pointer to the structure itself. The
        /// delegate field is marshalled as a native function pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CMSG_STREAM_INFO
        {
            public UInt32 cbContent;
            /// <summary>
            /// Native code calls this delegate during CryptMsgUpdate. The delegate instance must
            /// outlive the message handle so it is not collected.
            /// </summary>
            public Win32.PFN_CMSG_STREAM_OUTPUT pfnStreamOutput;
            /// <summary>
            /// Passed back unchanged as the first argument of every callback. Encrypt passes
            /// IntPtr.Zero, and the callback ignores it.
            /// </summary>
            public IntPtr pvArg;

            public CMSG_STREAM_INFO(UInt32 cbContent, PFN_CMSG_STREAM_OUTPUT pfnStreamOutput, IntPtr pvArg)
            {
                this.cbContent = cbContent;
                this.pfnStreamOutput = pfnStreamOutput;
                this.pvArg = pvArg;
            }
        }

        //Информация об алгоритме.
        //https://docs.microsoft.com/en-us/windows/desktop/api/Wincrypt/ns-wincrypt-cmsg_envelope_encode_info
        //CMSG_ENVELOPED_ENCODE_INFO
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CMSG_ENVELOPED_ENCODE_INFO
        {
            /// <summary>
            /// Must be set to the marshalled size of this structure before the structure is passed
            /// to CryptMsgOpenToEncode.
            /// </summary>
            public UInt32 cbSize;
            public IntPtr hCryptProv;
            public Win32.CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
            public IntPtr pvEncryptionAuxInfo; 
            
            public UInt32 cRecipients;
            /// <summary>
            /// Pointer to an unmanaged array of cRecipients CERT_INFO pointers.
            /// </summary>
            public IntPtr rgpRecipients;        //Список сертификатов
            
            /// <summary>
            /// Left as zero by Encrypt, so recipients come only from rgpRecipients.
            /// </summary>
            public IntPtr rgCmsRecipients;

            public UInt32 cCertEncoded;
            public IntPtr rgCertEncoded; // на самом деле тут лежат сертификаты X.509 

            public UInt32 cCrlEncoded;
            public IntPtr rgCrlEncoded;

            public UInt32 cAttrCertEncoded;
            public IntPtr rgAttrCertEncoded;

            public UInt32 cUnprotectedAttr;
            public IntPtr rgUnprotectedAttr;

            /// <summary>
            /// Zeroes every pointer and count so that unused optional lists are passed as empty.
            /// Encrypt uses the parameterless constructor, which also zeroes every field.
            /// </summary>
            public CMSG_ENVELOPED_ENCODE_INFO(int size)
            {
                this.cbSize = (UInt32)size;
                this.hCryptProv = IntPtr.Zero;
                this.ContentEncryptionAlgorithm = new Win32.CRYPT_ALGORITHM_IDENTIFIER();
                this.pvEncryptionAuxInfo = IntPtr.Zero;
                this.cRecipients = 0;
                this.rgpRecipients = IntPtr.Zero;
                this.rgCmsRecipients = IntPtr.Zero;
                this.cCertEncoded = 0;
                this.rgCertEncoded = IntPtr.Zero;
                this.cCrlEncoded = 0;
                this.rgCrlEncoded = IntPtr.Zero;
                this.cAttrCertEncoded = 0;
                this.rgAttrCertEncoded = IntPtr.Zero;
                this.cUnprotectedAttr = 0;
                this.rgUnprotectedAttr = IntPtr.Zero;
            }
        }

        //Обертка для работы со структурой.
        //https://docs.microsoft.com/en-us/windows/desktop/api/Wincrypt/ns-wincrypt-_cryptoapi_blob
        //BLOB Structure
        [StructLayout(LayoutKind.Sequential)]
        public struct BLOB
        {
            /// <summary>
            /// Declared as int, while CRYPTOAPI_BLOB uses UInt32. The two have the same size, so
            /// layouts built from either match.
            /// </summary>
            public int cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CRYPTOAPI_BLOB
        {
            internal UInt32 cbData;
            internal IntPtr pbData;
        }

        //Информация об алгоритме.
        //https://docs.microsoft.com/en-us/windows/desktop/api/Wincrypt/ns-wincrypt-cmsg_envelope_encode_info
        //CRYPT_ALGORITHM_IDENTIFIER
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            /// <summary>
            /// Marshalled as a pointer to a native string. The struct has no CharSet, so the
            /// default is ANSI, which suits an ASCII OID.
            /// </summary>
            public String pszObjId;
            /// <summary>
            /// Private and never set, so the algorithm parameters are always passed as an empty
            /// blob.
            /// </summary>
            BLOB Parameters;
        }

        //Данные сертификата.
        //[CERT_CONTEXT](https://docs.microsoft.com/en-us/windows/desktop/api/Wincrypt/ns-wincrypt-_cert_context)
        //CERT_CONTEXT Structure
        public struct CERT_CONTEXT
        {
            /// <summary>
            /// Field order must match the native CERT_CONTEXT, because Encrypt reads it with
            /// PtrToStructure from a certificate handle.
            /// </summary>
            public int dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public int cbCertEncoded;
            /// <summary>
            /// This pointer is what Encrypt copies into the recipient array.
            /// </summary>
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        public struct CERT_ID
        {
            public int dwIdChoice;
            public Win32.BLOB IssuerSerialNumberOrKeyIdOrHashId;
            /// <summary>
            /// The union is as large as its biggest member, CERT_ISSUER_SERIAL_NUMBER: the issuer
            /// blob above, then this serial number blob. KeyId and HashId use the first blob only.
            /// </summary>
            public Win32.BLOB SerialNumber;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CERT_INFO
        {
            /// <summary>
            /// Field order and types must mirror the native CERT_INFO exactly, because the
            /// structure is read with PtrToStructure.
            /// </summary>
            internal uint dwVersion;
            internal Win32.CRYPTOAPI_BLOB SerialNumber;
            internal Win32.CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            internal Win32.CRYPTOAPI_BLOB Issuer;
            internal System.Runtime.InteropServices.ComTypes.FILETIME NotBefore;
            internal System.Runtime.InteropServices.ComTypes.FILETIME NotAfter;
            internal Win32.CRYPTOAPI_BLOB Subject;
            internal Win32.CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            internal Win32.CRYPT_BIT_BLOB IssuerUniqueId;
            internal Win32.CRYPT_BIT_BLOB SubjectUniqueId;
            internal UInt32 cExtension;
            internal IntPtr rgExtension;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CERT_PUBLIC_KEY_INFO
        {
            internal Win32.CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            internal Win32.CRYPT_BIT_BLOB PublicKey;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CRYPT_BIT_BLOB
        {
            internal UInt32 cbData;
            internal IntPtr pbData;
            internal UInt32 cUnusedBits;
        }

        /// <summary>
        /// Делегат CMSG_STREAM_OUTPUT содержит указатель на пользовательскую функцию, 
        /// используемую для того, что бы функция CryptMsgUpdate могла предать
        /// закодированные или декодированные данные пользовательскому приложению.
        /// Операционная система вызывает пользовательскую функцию как только данные готовы к тому, 
        /// что бы быть возвращенными в управляемый код.
        /// </summary>
        /// <param name="pvArg">Void-указатель, приложение определяет его в функции пользователя.</param>
        /// <param name="pbData">Указатель на данные.</param>
        /// <param name="cbData">Объем данных в байтах.</param>
        /// <param name="fFinal">
        /// Если поток является потоком сообщения, значение FALSE указывает, что текущий буфер не
        /// последний из потока; значение TRUE указывает, что это последний буфер в потоке.
        /// Если поток является подкомпонентом, в pvArg входят указатели на сообщение 
        /// CMSG_STREAM_INFO и на подкомпонент, для которого требуется определить,
        /// является ли текущий буфер последним.
        /// </param>
        /// <returns>При успешном завершении возвращает значение true. В случае неудачи false.</returns>
        public delegate bool PFN_CMSG_STREAM_OUTPUT(IntPtr pvArg, IntPtr pbData, UInt32 cbData, bool fFinal);


        //Информация о получателе.
        //https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/ns-wincrypt-cms_recipient_encode_info
        //CMSG_RECIPIENT_ENCODE_INFO
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CMSG_RECIPIENT_ENCODE_INFO
        {
            /// <summary>
            /// Chooses which member pRecipientInfo points to.
            /// </summary>
            public UInt32 dwRecipientChoice;	//Тип enum CMSG_KEY_TRANS
                                                //No cast(Конвертация не нужна)
            public IntPtr pRecipientInfo;       //Указатель на CERT_CONTEXT
                                                //In C/C++(Формат для С++)
        }

        /// <summary>
        /// No StructLayout is given, so sequential layout applies by default for C# structs.
        /// </summary>
        public struct CMSG_SIGNED_ENCODE_INFO
        {
            public Int32 cbSize;
            public Int32 cSigners;
            public IntPtr rgSigners;
            public Int32 cCertEncoded;
            public IntPtr rgCertEncoded;
            public Int32 cCrlEncoded;
            public IntPtr rgCrlEncoded;
            public Int32 cAttrCertEncoded;
            public IntPtr rgAttrCertEncoded;
        }

        //Объект содержит информацию подписывающего.
        //CMSG_SIGNER_ENCODE_INFO
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CMSG_SIGNER_ENCODE_INFO
        {
            public Int32 cbSize;
            public IntPtr pCertInfo;                       //Указатель на сертификат в объекте типа CERT_INFO;
            public IntPtr hCryptProvOrhNCryptKey;          //Указатель на хэндл провайдера CSP или хэндл ключа в формате CNG;
            public Int32 dwKeySpec;                        //Содержит значение
                                                           //AT_SIGNATURE, если требуется подписать закрытым ключом; 
                                                           //AT_KEYEXCHANGE, если требуется подписать сессионным ключом.
            public Win32.CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;	//Объект CRYPT_ALGORITHM_IDENTIFIER определяет алгоритм хэширования;
            public IntPtr pvHashAuxInfo;                   //Указатель null, используется для хэширования в формате CNG;
            public Int32 cAuthAttr;                        //Количество атрибутов, в нашем случае 0;
            public IntPtr rgAuthAttr;                      //Указатель на массив;
            public Int32 cUnauthAttr;                      //Количество атрибутов, в нашем случае 0;
            public IntPtr rgUnauthAttr;                    //Указатель на массив;
            public Win32.CERT_ID SignerId;                //Идентификатор подписывающего: Жестко указываем CERT_ID_ISSUER_SERIAL_NUMBER – подпись через отпечаток 

            public Win32.CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;	//Объект CRYPT_ALGORITHM_IDENTIFIER определяет алгоритм, используемый для хэширования
            public IntPtr pvHashEncryptionAuxInfo;
        }
        #endregion

        #region Капиай

        /// <summary>
        /// CharSet.Auto resolves to the Unicode entry point on current Windows, so container names
        /// are passed as UTF-16.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptAcquireContext(
                            ref IntPtr hProv,
                            string pszContainer,
                            string pszProvider,
                            Int32 dwProvType,
                            Int32 dwFlags
                            );

        //создается объект для шифрования
        //Provides all content encryption services to an encrypted message.
        //[MSDN](https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/nf-wincrypt-cryptmsgopentoencode)
        //DllImport CryptMsgOpenToEncode
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToEncode(
                        Int32 dwMsgEncodingType,
                        Int32 dwFlags,
                        Int32 dwMsgType,
                        ref Win32.CMSG_SIGNED_ENCODE_INFO pvMsgEncodeInfo,
                        string pszInnerContentObjID,
                        ref Win32.CMSG_STREAM_INFO pStreamInfo
                        );

        /// <summary>
        /// Overload for enveloped messages. It differs from the one above only in the type of
        /// encode-info structure passed by ref.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToEncode(
                        Int32 dwMsgEncodingType,
                        Int32 dwFlags,
                        Int32 dwMsgType,
                        ref Win32.CMSG_ENVELOPED_ENCODE_INFO pvMsgEncodeInfoENVELOPED,
                        string pszInnerContentObjID,
                        ref Win32.CMSG_STREAM_INFO pStreamInfo
                        );

        //Provides all content encryption services to an encrypted message.
        //[MSDN](https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/nf-wincrypt-cryptmsgopentodecode)
        //DllImport CryptMsgOpenToDecode
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToDecode(
                        Int32 dwMsgEncodingType,
                        Int32 dwFlags,
                        Int32 dwMsgType,
                        IntPtr hCryptProv,
                        IntPtr pRecipientInfo,
                        ref Win32.CMSG_STREAM_INFO pStreamInfo
                            );

        //Функция закрывает хэндл созданный CryptMsgOpenToDecode или CryptMsgOpenToEncode.
        //[MSDN](https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/nf-wincrypt-cryptmsgclose) 
        //DllImport CryptMsgClose
        [DllImport("Crypt32.dll", SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        public static extern bool CryptMsgClose(IntPtr handle);

        //Функция добавляет к криптографическому сообщению-шифру содержание шифруемых файлов.
        //[MSDN](https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/nf-wincrypt-cryptmsgupdate)
        //DllImport CryptMsgUpdate
        [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptMsgUpdate(
                    IntPtr hCryptMsg,
                    IntPtr pbData,
                    Int32 cbData,
                    bool fFinal); 

        /// <summary>
        /// This overload takes a managed array and a SafeCryptMsgHandle and is not called by
        /// Encrypt.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CryptMsgUpdate(
                    [In] SafeCryptMsgHandle hCryptMsg,
                    [In] Byte[] pbData,
                    [In] UInt32 cbData,
                    [In] bool fFinal);

        //Провайдер возвращает запрашиваемые значения объекта или данные, 
        //зашифрованные сообщением не раньше, чем весь объект получен и закодирован.
        //[MSDN](https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/nf-wincrypt-cryptmsggetparam)
        //DllImport CryptMsgGetParam 
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgGetParam(
                        IntPtr hCryptMsg,
                        Int32 dwParamType,
                        Int32 dwIndex,
                        IntPtr pvData,
                        ref Int32 pcbData
                        );

        //Функция выполняет некоторые функции, связанные с криптографическими сообщениями.
        //[MSDN](https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/nf-wincrypt-cryptmsgcontrol)
        //DllImport CryptMsgControl 
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgControl(
                        IntPtr hCryptMsg,
                        Int32 dwFlags,
                        Int32 dwCtrlType,
                        IntPtr pvCtrlPara
                        );

        //DllImport CryptReleaseContext
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(
                        IntPtr hProv,
                        Int32 dwFlags
                        );

        //Функция выделяет память для объекта CERT_CONTEXT и копирует 
        //закодированный в сертификат в память. Меняющиеся части контекста сертификата должны копироваться отдельно.	
        //[MSDN](https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/nf-wincrypt-certcreatecertificatecontext)
        //DllImport CertCreateCertificateContext 
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(
                        Int32 dwCertEncodingType,
                        IntPtr pbCertEncoded,
                        Int32 cbCertEncoded
                        );

        //Функция освобождает контекст сертификата, создаваемый функцией CertCreateCertificateContext, 
        //CertDuplicateCertificateContext, CertEnumCertificatesInStore, CertFindCertificateInStore, 
        //CertGetIssuerCertificateFromStore и CertGetSubjectCertificateFromStore.
        //[MSDN](https://docs.microsoft.com/en-us/windows/desktop/api/wincrypt/nf-wincrypt-certfreecertificatecontext)
        //DllImport CertFreeCertificateContext 
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(
                        IntPtr pCertContext
                        );

        /// <summary>
        /// The store provider is passed as an Int32 id, not as a string name.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertOpenStore(
                        Int32 lpszStoreProvider,
                        Int32 dwMsgAndCertEncodingType,
                        IntPtr hCryptProv,
                        Int32 dwFlags,
                        IntPtr pvPara
                        );

        /// <summary>Получите контекст сертификата, который имеет соответствующий идентификатор сертификата (CERT_ID).</summary>
        /// <param name="hCertStore">Дескриптор хранилища сертификатов, в котором должен выполняться поиск.</param>
        /// <param name="dwCertEncodingType">Указывает тип кодирования для имени субъекта.
        /// Кодировкой X.509 является X509_ASN_ENCODING.</param>
        /// <param name="pCertId">Указывается на структуру CERT_ID, содержащую эмитента и серийный номер сертификата
        /// для сопоставления. При поиске может быть указан либо CERT_ID_ISSUER_SERIAL_NUMBER, либо CERT_ID_SHA1_HASH
        /// дескриптор.</param>
        /// <returns>Если функция выполняется успешно, функция возвращает указатель на контекст сертификата с совпадающим
        /// идентификатором для каждого экземпляра, найденного в хранилище сертификатов. Необходимо освободить контекст
        /// сертификата, вызвав функцию CertFreeCertificateContext. Если нет совпадающего контекста сертификата,
        /// функция возвращает NULL.</returns>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertGetSubjectCertificateFromStore(
                        IntPtr hCertStore,
                        Int32 dwCertEncodingType,
                        IntPtr pCertId
                        );

        /// <summary>
        /// Returns IntPtr here, while the native function returns BOOL.
        /// </summary>
        [DllImport("Crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCloseStore(
                        IntPtr hCertStore,
                        Int32 dwFlags
                        );
        #endregion
    }

    /// <summary>
    /// Wraps a message handle so that CryptMsgClose runs when the handle is released, even if no
    /// explicit close is made.
    /// </summary>
    internal sealed class SafeCryptMsgHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        // Constructor
        private SafeCryptMsgHandle() : base(true) { }
        internal SafeCryptMsgHandle(IntPtr handle) : base(true)
        {
            this.SetHandle(handle);
        }
        internal static SafeCryptMsgHandle InvalidHandle
        {
            // Zero is an invalid value for this base class, so ReleaseHandle is never called for
            // this instance.
            get { return new SafeCryptMsgHandle(IntPtr.Zero); }
        }
        protected override bool ReleaseHandle()
        {
            // Returns the CryptMsgClose result, so a failed close is reported to the SafeHandle
            // machinery.
            return Win32.CryptMsgClose(this.handle);
        }
    }
}
