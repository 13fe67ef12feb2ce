/*
 * Turns an SMS stored as text into a filled-in report file. It reads the input and template files
 * and parses the SMS, joining multipart messages through temporary files. It can AES-decrypt the
 * user data, then parses it as a GPS report and puts each report property into the template. Main
 * runs this flow and keeps a step variable naming the file operation under way, so its single
 * catch can turn an exception into the matching ReturnCode. HandleError prints the message from
 * GetErrorMessage and returns the code that Main uses as the exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Reflection;

using System.Security.Cryptography;
using Nal.Sms;
using Nal.GpsReport;
using Nal.RemoteUpdate;

namespace MessageTranslator.Console
{
    /// <summary>
    /// Process exit codes. Each file triple runs NotFound, NameInvalid, Exception in consecutive
    /// values, and Main's catch adds 1 or 2 to the NotFound value, so reordering these members
    /// changes which code an exception maps to.
    /// </summary>
    public enum ReturnCode
    {
        Success = 0,
        InvalidInputText        = 1,
        IsMultipartSms          = 2,
        NonReport               = 3,
        DecryptionKeyInvalid    = 4,
        DecryptionFailed        = 5,
        InputFileNotFound       = 6,
        InputFileNameInvalid    = 7,
        InputFileException      = 8,
        TemplateFileNotFound    = 9,
        TemplateFileNameInvalid = 10,
        TemplateFileException   = 11,
        OutputFileNotFound      = 12,
        OutputFileNameInvalid   = 13,
        OutputFileException     = 14,
        MultipartSmsWriteException = 15,
        MultipartSmsReadException = 16
    }

    class Program
    {
        static int Main(string[] args)
        {
            // Names the file operation that may throw next, which the catch uses as its code. The
            // arguments are input (0), template (1), output (2) and an optional key (3); a missing
            // argument gives null, and the resulting ArgumentNullException is reported as an
            // invalid name.
            ReturnCode step = ReturnCode.InputFileNotFound;
            try
            {
                string text = File.ReadAllText(args.ElementAtOrDefault(0)).Trim();
                step = ReturnCode.TemplateFileNotFound;
                string template = File.ReadAllText(args.ElementAtOrDefault(1));
                SmsMessage sms = SmsMessage.Parse(text);
                if (sms == null)
                    return HandleError(ReturnCode.InvalidInputText, null);
                byte[] data = sms.UserData;
                if (sms.PartCount > 1)
                {
                    // Parts are buffered across runs in the temp folder, keyed by reference
                    // number; for example, reference 42 with 3 parts uses sms-42-1, sms-42-2 and
                    // sms-42-3.
                    string prefix = Path.GetTempPath() + "sms-" + sms.ReferenceNumber + "-";
                    step = ReturnCode.MultipartSmsWriteException;
                    File.WriteAllBytes(prefix + sms.PartNumber, data);
                    step = ReturnCode.MultipartSmsReadException;
                    string[] parts = Enumerable.Range(1, sms.PartCount).Select(part => prefix + part).ToArray();
                    // Until every part has arrived, the run ends with IsMultipartSms and leaves
                    // the stored parts on disk for a later run to complete.
                    if (!parts.All(File.Exists))
                        return HandleError(ReturnCode.IsMultipartSms, null);
                    // Joins the user data in part-number order rather than arrival order, then
                    // deletes the buffers.
                    data = parts.SelectMany(File.ReadAllBytes).ToArray();
                    foreach (string part in parts)
                        File.Delete(part);
                }
                string key = args.ElementAtOrDefault(3);
                if (key != null)
                {
                    // 64 hex characters decode to a 32-byte key, which selects AES-256.
                    if (key.Length != 64 || !key.All(Uri.IsHexDigit))
                        return HandleError(ReturnCode.DecryptionKeyInvalid, null);
                    data = Decrypt(data, Convert.FromHexString(key), PaddingMode.Zeros);
                    if (data == null)
                        return HandleError(ReturnCode.DecryptionFailed, null);
                }
                GpsReport report = GpsReport.Parse(data);
                if (report == null)
                    return HandleError(ReturnCode.NonReport, null);
                // Each public GpsReport property replaces its "{Name}" placeholder, formatted with
                // the invariant culture. Placeholders with no matching property stay as written,
                // and a null value becomes an empty string.
                foreach (PropertyInfo property in typeof(GpsReport).GetProperties())
                    template = template.Replace("{" + property.Name + "}", Convert.ToString(property.GetValue(report), CultureInfo.InvariantCulture));
                step = ReturnCode.OutputFileNotFound;
                File.WriteAllText(args.ElementAtOrDefault(2), template);
                return (int)ReturnCode.Success;
            }
            catch (Exception exception)
            {
                // An ArgumentException while reading the template (9) gives
                // TemplateFileNameInvalid (10), and any other exception gives
                // TemplateFileException (11). File and directory not-found errors keep the
                // NotFound code, and the multipart steps are reported unchanged.
                if (step < ReturnCode.MultipartSmsWriteException && !(exception is FileNotFoundException || exception is DirectoryNotFoundException))
                    step += exception is ArgumentException ? 1 : 2;
                return HandleError(step, exception);
            }
        }

        private static byte[] Decrypt(byte[] bytes, byte[] key, PaddingMode paddingMode)
        {
            // ECB works only on whole 16-byte blocks, so other lengths return null; for example,
            // 40 & 0xF is 8 and is rejected, while 48 decrypts as three blocks.
            if (bytes == null || ((bytes.Length & 0xF) != 0)) 
                return null;
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                aes.Mode = CipherMode.ECB;
                // With zero padding nothing is stripped after decryption, so the output is exactly
                // as long as the input, trailing zeros included.
                aes.Padding = paddingMode;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // ECB ignores the IV, so the zero vector only fills the parameter.
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(key, new byte[16]))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(bytes, 0, bytes.Length);
                            // Pushes the final block into memoryStream before its contents are
                            // read.
                            cryptoStream.FlushFinalBlock();
                            return memoryStream.ToArray();
                        }
                    }
                }
            }
        }

        private static int HandleError(ReturnCode code, Exception exception)
        {
            // Writes to standard output, not standard error; the exception text appears only for
            // the codes whose message includes it.
            System.Console.WriteLine(GetErrorMessage(code, exception == null ? string.Empty : exception.Message));
            return (int)code;
        }

        /// <summary>
        /// Success and any unlisted value give an empty message.
        /// </summary>
        private static string GetErrorMessage(ReturnCode result, string exception)
        {
            switch (result)
            {
            case ReturnCode.InvalidInputText:
                return "The input text is in the wrong format.";
            case ReturnCode.IsMultipartSms:
                return "The data is part of a multipart SMS message.";
            case ReturnCode.NonReport:
                return "The data could not be parsed as a report.";
            case ReturnCode.DecryptionKeyInvalid:
                return "The decryption must be 64 hex characters.";
            case ReturnCode.DecryptionFailed:
                return "Failed to decrypt. The data length must be a multiple of 16.";
            case ReturnCode.InputFileNotFound:
                return "The input file could not be found.";
            case ReturnCode.InputFileNameInvalid:
                return "The input file name is invalid.";
            case ReturnCode.InputFileException:
                return "Exception while reading the input file: " + exception;
            case ReturnCode.TemplateFileNotFound:
                return "The template file could not be found.";
            case ReturnCode.TemplateFileNameInvalid:
                return "The template file name is invalid.";
            case ReturnCode.TemplateFileException:
                return "Exception while reading the template file: " + exception;
            case ReturnCode.OutputFileNotFound:
                return "The output file could not be found.";
            case ReturnCode.OutputFileNameInvalid:
                return "The output file name is invalid.";
            case ReturnCode.OutputFileException:
                return "Exception while writing the output file: " + exception;
            case ReturnCode.MultipartSmsWriteException:
                return "Exception while buffering part of a multipart SMS message: " + exception;
            case ReturnCode.MultipartSmsReadException:
                return "Exception while loading part of a multipart SMS message: " + exception;
            default:
                return string.Empty;
            }        
        }    
    }
}
