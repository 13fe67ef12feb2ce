/*
 * Exercises the translator end to end: Run writes a template and an input file to a temporary
 * folder, invokes the program's entry point by reflection and returns its ReturnCode, which each
 * test checks, along with the output file on success.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using MessageTranslator.Console;
using Xunit;

public class ProgramTests
{
    private const string Report = "6B1E6DAB02DE3634FF504505";
    private const string Expected = "48.1173 -11.516667 12/13/2026 10:04:27";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder; the trailing
    /// slash lets paths be built by concatenation.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName + "/";

    private ReturnCode Run(string data, string header = "", string key = null, string template = "template")
    {
        File.WriteAllText(folder + "template", "{Latitude} {Longitude} {Time}");
        File.WriteAllText(folder + "input", header + data);
        string[] args = { folder + "input", folder + template, folder + "output", key };
        return (ReturnCode)typeof(ReturnCode).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    [Fact]
    public void TranslatesReport()
    {
        Assert.Equal(ReturnCode.Success, Run(Report));
        Assert.Equal(Expected, File.ReadAllText(folder + "output"));
    }

    [Fact]
    public void DecryptsReport()
    {
        using Aes aes = Aes.Create();
        // Zero padding grows the 12-byte report to one 16-byte block, and the default AES key is
        // 256 bits, so its hex is 64 characters.
        byte[] encrypted = aes.EncryptEcb(Convert.FromHexString(Report), PaddingMode.Zeros);
        Assert.Equal(ReturnCode.Success, Run(Convert.ToHexString(encrypted), key: Convert.ToHexString(aes.Key)));
        Assert.Equal(Expected, File.ReadAllText(folder + "output"));
    }

    [Fact]
    public void JoinsMultipartSms()
    {
        // The second of two parts under reference 7F arrives first and must be held until part 1
        // completes the report.
        Assert.Equal(ReturnCode.IsMultipartSms, Run(Report.Substring(12), "0500037F0202"));
        Assert.Equal(ReturnCode.Success, Run(Report.Substring(0, 12), "0500037F0201"));
        Assert.Equal(Expected, File.ReadAllText(folder + "output"));
    }

    [Fact]
    public void ReturnsErrorCodes()
    {
        Assert.Equal(ReturnCode.InvalidInputText, Run("zz"));
        Assert.Equal(ReturnCode.NonReport, Run("0102"));
        Assert.Equal(ReturnCode.DecryptionKeyInvalid, Run(Report, key: "00"));
        // Sixty-four zeros is a valid 256-bit key length, unlike the one-byte key above, so this
        // failure comes from the decryption step itself.
        Assert.Equal(ReturnCode.DecryptionFailed, Run(Report, key: new string('0', 64)));
        Assert.Equal(ReturnCode.TemplateFileNotFound, Run(Report, template: "missing"));
    }
}
