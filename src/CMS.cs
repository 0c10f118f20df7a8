using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

using CryptoPro.Sharpei;
using System.Security.Cryptography;

namespace EncryptDecryptStream1
{
    /// <summary>
    /// Класс CMS, основанный на CryptoAPI.
    /// </summary>
    public class CMS
    {

        #region Поля и свойства

        // файл, все функции которого, должны быть доступны при зашифровании/расшифровании.
        private FileStream m_callbackFile = null;

        #endregion

        #region Приватные методы

        /// <summary>Шифрование сообщения.</summary>
        private void Cifer()
        {
            //Не используется.
        }

        /// <summary>
        /// Функция обратного вызова, используемая для того, что бы пользовательский код получил данные.
        /// Как только функция CryptMsgUpdate будет вызвана с fFinal равным true, 
        /// запись в выходной поток (который используется при вызове функции) завершится, 
        /// пользовательская функция вернет FALSE, если она не может принять новые данные.
        /// На этом обработка функции CryptMsgUpdate успешно завершится.
        /// </summary>
        /// <param name="pvArg">Указатель на информацию о имени файла.</param>
        /// <param name="pbData">Указатель на буфер, содержащий входящий поток данных.</param>
        /// <param name="cbData">Число байт, содержащихся во входящем буфере.</param>
        /// <param name="fFinal">
        /// Если поток является потоком сообщения, значение FALSE указывает, 
        /// что текущий буфер не последний из потока;
        /// значение TRUE указывает, что это последний буфер в потоке. 
        /// Если поток является подкомпонентом, в pvArg входят указатели на сообщение 
        /// CMSG_STREAM_INFO и на подкомпонент, для которого требуется определить, 
        /// является ли текущий буфер последним.
        /// </param>
        /// <returns>Возвращает значение true, если пользовательский код успешно обработал поток.</returns>
        private bool StreamOutputCallback(IntPtr pvArg, IntPtr pbData, uint cbData, bool fFinal)
        {
            // Copies the native buffer into a managed array, because the native pointer is valid
            // only for the duration of this callback.
            byte[] bytesArray = new byte[cbData];
            Marshal.Copy(pbData, bytesArray, 0, (int)cbData);

            //запись в файл данных.
            m_callbackFile.Write(bytesArray, 0, (int)cbData);

            //Закрытие файла по завершению записи данных.
            if (fFinal)
            {
                // On the final block the output stream is flushed, closed and set to null here.
                // The finally block in Encrypt then sees null and does not close it a second time.
                m_callbackFile.Flush();
                m_callbackFile.Close();
                m_callbackFile = null;
            }
            // Always returning true tells CryptMsgUpdate that the block was accepted. A write
            // failure surfaces as an exception, not as false.
            return (true);
        }

        #endregion

        #region Публичные методы

        /// <summary>Функция зашифровывает содержимое файла с возможностью декодирования.
        /// Реализована через функции из crypt32.dll</summary>
        /// <param name="certsCollection">Коллекция сертификатов для шифрования.</param>
        /// <param name="inFile">Входной файл.</param>
        /// <param name="outFile">.encr файл, в который будут записаны зашифрованные данные.</param>
        public void Encrypt(X509Certificate2Collection certsCollection, FileStream inFile, FileStream outFile)
        {
            Win32.CMSG_ENVELOPED_ENCODE_INFO Enveloped_Info;
            Win32.CMSG_STREAM_INFO StreamInfo;
            Win32.PFN_CMSG_STREAM_OUTPUT streamOutput = null;
            Win32.CERT_CONTEXT[] array_ccontext = null;

            IntPtr ptrProvHandle = IntPtr.Zero;
            IntPtr certArray = IntPtr.Zero;
            IntPtr ptrMsg = IntPtr.Zero;

            Win32.BLOB[] ArrayRecipientInfos;

            IntPtr[] pCertInfo = null;
            Win32.CERT_INFO[] ArrayCertInfo = null;
            Gost3410CryptoServiceProvider gostkey = null;

            Gost28147CryptoServiceProvider simpleKey = new Gost28147CryptoServiceProvider();

            BinaryReader reader = null;

            GCHandle hBlob = new GCHandle();

            Int32 size = 0;
            bool bResult = false;
            try
            {

                // Casting to Int32 limits the input to int.MaxValue bytes. The whole file is read
                // into memory in one call.
                size = (Int32)inFile.Length;
                reader = new BinaryReader(inFile);
                byte[] blob = reader.ReadBytes(size);
                // The callback writes through this field, so it must be set before
                // CryptMsgOpenToEncode registers the callback.
                m_callbackFile = outFile;

                //Формирование массива CERT_CONTEXT, так как в CMSG_ENVELOPED_ENCODE_INFO он нам потребуется.
                array_ccontext = new Win32.CERT_CONTEXT[certsCollection.Count];
                // All four arrays share one length, the number of recipients. They are filled in
                // step by the same index i.
                ArrayRecipientInfos = new Win32.BLOB[array_ccontext.Length];
                pCertInfo = new IntPtr[array_ccontext.Length];
                ArrayCertInfo = new Win32.CERT_INFO[array_ccontext.Length];


                int i = 0;
                foreach (X509Certificate2 X509Cert in certsCollection)
                {
                    //Сертификат формата CERT_CONTEXT
                    array_ccontext[i] = (Win32.CERT_CONTEXT)Marshal.PtrToStructure(X509Cert.Handle, typeof(Win32.CERT_CONTEXT));

                    //Указатель на сертификат, переделанный в нативый формат.
                    pCertInfo[i] = array_ccontext[i].pCertInfo;

                    //Сертификат формата CERT_INFO
                    ArrayCertInfo[i] = (Win32.CERT_INFO)Marshal.PtrToStructure(array_ccontext[i].pCertInfo, typeof(Win32.CERT_INFO));

                    i++;
                }

                // Получение хендла на контейнер -> ptrProvHandle
                gostkey = (Gost3410CryptoServiceProvider)certsCollection[0].PrivateKey;
                // Flags 0 opens the named container with the provider type taken from the key.
                // A recipient certificate without a private key here has no container to open.
                bResult = (gostkey == null) || Win32.CryptAcquireContext(
                    ref ptrProvHandle,
                    gostkey.CspKeyContainerInfo.KeyContainerName,
                    null,
                    gostkey.CspKeyContainerInfo.ProviderType
                    , 0);
                if (bResult == false)
                {
                    // GetLastWin32Error is read right after the failed call so that it reports
                    // that call's error.
                    throw new Exception(
                      "CryptAcquireContext error #" + Marshal.GetLastWin32Error().ToString(),
                      new Win32Exception(Marshal.GetLastWin32Error()));
                }

                //CMSG_ENVELOPED_ENCODE_INFO
                Enveloped_Info = new Win32.CMSG_ENVELOPED_ENCODE_INFO();
                // cbSize must equal the managed layout size so CryptoAPI can tell which version of
                // the structure is being passed.
                Enveloped_Info.cbSize = (uint)Marshal.SizeOf(Enveloped_Info);
                // A zero provider handle here leaves the choice of provider to CryptoAPI, not the
                // ptrProvHandle acquired above.
                Enveloped_Info.hCryptProv = IntPtr.Zero;
                Enveloped_Info.ContentEncryptionAlgorithm.pszObjId = Win32.szOID_CP_GOST_GOST89; //The OID of the encryption algorithm to be used.
                // One recipient per selected certificate. rgpRecipients must hold exactly this
                // many CERT_INFO pointers.
                Enveloped_Info.cRecipients = (uint)ArrayRecipientInfos.Length;

                // Unmanaged array of CERT_INFO pointers, sized as pointer size times recipient
                // count. For 3 recipients on x64 that is 8 * 3 = 24 bytes.
                certArray = Marshal.AllocHGlobal(Marshal.SizeOf(pCertInfo[0]) * ArrayRecipientInfos.Length);
                Marshal.Copy(pCertInfo, 0, certArray, pCertInfo.Length);

                Enveloped_Info.rgpRecipients = certArray; //Массив сертификатов.

                // cbContent holds the total length, which selects definite-length streaming
                // encoding. The delegate passed here is kept reachable by GC.KeepAlive in the
                // finally block, after the message is closed.
                streamOutput = new Win32.PFN_CMSG_STREAM_OUTPUT(StreamOutputCallback);
                StreamInfo = new Win32.CMSG_STREAM_INFO((uint)size,
                streamOutput, IntPtr.Zero);

                // size is an Int32, so this branch is never taken.
                if (size > int.MaxValue) StreamInfo.cbContent = UInt32.MaxValue;
                else StreamInfo.cbContent = (uint)size;

                //Открываем сообщение для записи инфы
                //Открытие сообщения
                ptrMsg = Win32.CryptMsgOpenToEncode(
                    Win32.PKCS_7_ASN_ENCODING | Win32.X509_ASN_ENCODING,
                    0,                                   //No message flags
                    Win32.CMSG_ENVELOPED,
                    ref Enveloped_Info,                  //The CMSG_ENVELOPED_ENCODE_INFO structure
                    null,                                //RSA Data content OID
                    ref StreamInfo);
                if (ptrMsg.Equals(IntPtr.Zero))
                {
                    throw new Exception(
                      "CryptMsgOpenToEncode error #" + Marshal.GetLastWin32Error().ToString(),
                      new Win32Exception(Marshal.GetLastWin32Error()));
                }

                //добавление данных.
                hBlob = GCHandle.Alloc(blob, GCHandleType.Pinned);
                IntPtr pbContent = hBlob.AddrOfPinnedObject();

                int iSize = size;
                // Chunk size is capped at 102400000 bytes. For a 250000000-byte file the chunks
                // are 102400000, 102400000 and 45200000, and fFinal is true only on the last.
                int cbChunk = (size < 102400000) ? size : 102400000;  // Chunk size if multiple updates called.

                //---------------------------------------------------------------
                // Loop through the file to encrypt a little at a time. An empty file still gets
                // one final update, so the envelope is written.
                do
                {
                    // Add the next chunk of the inFile contents to the message.
                    bResult = Win32.CryptMsgUpdate(
                        ptrMsg,             //Для CryptMsgOpenToEncode возвращенный хэндл, для CryptMsgOpenToDecode копия хэндла.
                        pbContent,          //Данные для добавления.
                        cbChunk,            //Длина данных.
                        (iSize <= cbChunk)  //Для потоков - true если данные последние и нет больше данных для добавления, в иных случаях false.
                                            //Для пакетов - true если данные не пакет.
                                            //false Если зашифровывается многоэлементное сообщение и это не последний элемент.
                        );
                    if (!bResult)
                    {
                        throw new Exception(
                            "CryptMsgUpdate error #" + Marshal.GetLastWin32Error().ToString(),
                            new Win32Exception(Marshal.GetLastWin32Error()));
                    }

                    //Чтение следующей записи из неуправляемого буфера.
                    pbContent = new IntPtr((pbContent.ToInt64() + cbChunk));
                    iSize -= cbChunk;

                    // If last chunk is smaller than cbChunk, adjust cbChunk.
                    if (iSize < cbChunk)
                    {
                        cbChunk = iSize;
                    }
                } while (iSize > 0);
            }
            finally
            {
                if (hBlob.IsAllocated)
                    hBlob.Free();

                if (reader != null)
                    reader.Close();

                // Non-null here only when encoding did not reach the final callback, for example
                // after an exception.
                if (m_callbackFile != null)
                    m_callbackFile.Close();

                if (!ptrProvHandle.Equals(IntPtr.Zero))
                    Win32.CryptReleaseContext(ptrProvHandle, 0);
                // The message is closed after the provider is released, and before the
                // recipient array that it was opened with is freed.
                if (!ptrMsg.Equals(IntPtr.Zero))
                    Win32.CryptMsgClose(ptrMsg);
                if (!certArray.Equals(IntPtr.Zero))
                    Marshal.FreeHGlobal(certArray);
                GC.KeepAlive(streamOutput);
            }
        }
        #endregion
    }
}
