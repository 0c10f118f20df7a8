/*
 * Asks the user to pick one or more certificates from the current user's personal store, then
 * encrypts a fixed source file into a fixed target file with CMS.Encrypt. Each selected
 * certificate becomes a recipient of the enveloped message, and the first one's private key
 * container is acquired during encryption. Errors are caught and shown in a message box, and the
 * store and both streams are closed afterwards.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Windows.Forms;

namespace EncryptDecryptStream1
{
    class Program
    {
        static X509Certificate2Collection certColl = null;//Получаем сертификат для подписи данных
        static string sSourceFilePath = "C:\\EncryptTest\\docs\\сурки 2\\итог\\soourki_01.01.2017.zip";
        /// <summary>
        /// The target path is the source path with ".enc" appended, so both files share one folder.
        /// </summary>
        static string sTargetFilePath = "C:\\EncryptTest\\docs\\сурки 2\\итог\\soourki_01.01.2017.zip.enc";

        static void Main(string[] args)
        {
            Encrypt(sSourceFilePath, sTargetFilePath, "NORSANIA ГРУПП");
        }
        public static X509Certificate2Collection GetSignerCertCollection()
        {

            //X509's certificate store that implements persistence for the X509Certificate2 class.
            X509Store certStore = new X509Store("MY", StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection SignerCertCollection = certStore.Certificates;


            // MultiSelection lets several certificates be returned at once; their order decides
            // which one CMS.Encrypt reads the private key from, since it takes index 0.
            X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(
                                                                        SignerCertCollection,
                                                                        "Выбор секретного ключа по сертификату",
                                                                        "Выберите сертификат соответствующий Вашему секретному ключу.",
                                                                        X509SelectionFlag.MultiSelection);
            certStore.Close();

            if (collection.Count == 0)
            {
                // Cancelling or picking nothing yields null. Encrypt then stops before it opens
                // either file.
                return null;
            }

            return collection;
        }

        /// <summary>Шифрование данных из файла и сохранения в другой файл.</summary>
        /// <param name="sSourceFilePath">Шифруемый файл.</param>
        /// <param name="sEncodedFilePath">Файл с зашифрованными данными.</param>
        /// <param name="sCertificate">Пользователь, для которого создается подпись.</param>
        private static void Encrypt(string sSourceFilePath, string sEncodedFilePath,
                                                            string sCertificate)
        {
            X509Store certStore = null;
            X509Certificate2Collection receiverCerts = null;
            FileStream inFile = null;
            FileStream outFile = null;
            CMS EnCoder = null;

            try
            {
                certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);

                certStore.Open(OpenFlags.MaxAllowed);
                // Returning here still runs the finally block, which closes certStore while both
                // streams are still null.
                receiverCerts = GetSignerCertCollection();
                if (receiverCerts == null)
                    return;
                inFile = File.OpenRead(sSourceFilePath);
                // File.Create truncates an existing target, so it is called only after a
                // certificate was chosen and the source opened.
                outFile = File.Create(sEncodedFilePath);

                EnCoder = new CMS();
                // CMS.Encrypt reads the whole input into memory and writes the encoded message to
                // outFile through its stream callback, closing outFile itself.
                EnCoder.Encrypt(receiverCerts, inFile, outFile);
                MessageBox.Show("Sucess!!!");
            }
            catch (Exception e)
            {
                // CMS wraps native failures with a Win32Exception inner exception, for example
                // "CryptMsgUpdate error #N" plus the system text, so both lines are shown.
                if (e.InnerException != null)
                {
                    MessageBox.Show(e.Message + "\n"+ e.InnerException.Message);
                }
                else
                {
                    MessageBox.Show(e.Message);
                }
            }
            finally
            {
                if (certStore != null)
                {
                    certStore.Close();
                }

                if (inFile != null)
                {
                    inFile.Close();
                }

                // A FileStream already closed by CMS.Encrypt may be closed again without error.
                if (outFile != null)
                {
                    outFile.Close();
                }
            }
        }
    }
}
