/*
 * Tests a console scanner by feeding its Main redirected console input and checking the text it
 * writes. Each test class instance creates a fresh temp folder in the constructor and deletes it
 * in Dispose. The scan test builds five executables with openssl and osslsigncode: signed,
 * tampered, signed by an untrusted certificate, unsigned and junk. It trusts only one self-signed
 * certificate while Main runs, then checks each per-file report. The other tests cover a missing
 * path, an empty folder, exit typed with spaces and capitals, and end of input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class DigitalSignatureCheckerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so the GUID gives every test its own folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public DigitalSignatureCheckerTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        // Recursive delete also removes the generated keys, certificates and executables.
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// The streams are restored in finally so a throwing Main cannot leave later tests reading this
    /// test's StringReader.
    /// </summary>
    private static string RunMain(string input)
    {
        TextReader originalIn = Console.In;
        TextWriter originalOut = Console.Out;
        StringWriter output = new StringWriter();
        try
        {
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            DigitalSignatureChecker.Main(new string[0]);
        }
        finally
        {
            Console.SetIn(originalIn);
            Console.SetOut(originalOut);
        }
        return output.ToString();
    }

    private void Run(string fileName, string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true };
        using (Process process = Process.Start(startInfo))
        {
            // Stderr is read to the end before WaitForExit, so a full pipe buffer cannot block the
            // child while the test waits for it to exit.
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, $"{fileName} failed: {error}");
        }
    }

    [Fact]
    public void ScanReportsSignedAndUnsignedExeFiles()
    {
        // The test assembly serves as a real PE file that carries no signature.
        File.Copy(typeof(DigitalSignatureChecker).Assembly.Location, Path.Combine(folder, "unsigned.exe"));
        File.WriteAllText(Path.Combine(folder, "junk.exe"), "not a program");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not scanned");
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=Checker-Test-Signer");
        Run("osslsigncode", "sign -certs cert.pem -key key.pem -in unsigned.exe -out signed.exe");
        byte[] changed = File.ReadAllBytes(Path.Combine(folder, "signed.exe"));
        changed[100] ^= 1; // a byte of the DOS stub, which the signed digest covers
        File.WriteAllBytes(Path.Combine(folder, "tampered.exe"), changed);
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout other.pem -out other-cert.pem -days 2 -subj /CN=Untrusted-Signer");
        Run("osslsigncode", "sign -certs other-cert.pem -key other.pem -in unsigned.exe -out untrusted.exe");

        X509Certificate2 signer = new X509Certificate2(Path.Combine(folder, "cert.pem"));
        // Only the first signer is trusted, so untrusted.exe must still report as not signed.
        X509Store trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        trusted.Open(OpenFlags.ReadWrite);
        trusted.Add(signer);
        string output;
        try
        {
            output = RunMain(folder + "\nexit\n");
        }
        finally
        {
            // The certificate is removed in finally, so the user's Root store is cleaned up even
            // if Main throws.
            trusted.Remove(signer);
            trusted.Close();
        }

        // The count of 5 covers signed, tampered, untrusted, unsigned and junk; notes.txt is not
        // counted.
        Assert.Contains($"Scanning 5 .exe files in '{folder}'", output);
        // Each chunk after the first begins with a file name, which the StartsWith checks rely on.
        string[] reports = output.Split(new[] { "--- Checking: " }, StringSplitOptions.None);
        Assert.Contains(reports, r => r.StartsWith("signed.exe") && r.Contains("[SIGNED]") && r.Contains("Subject: CN=Checker-Test-Signer"));
        Assert.Contains(reports, r => r.StartsWith("tampered.exe") && r.Contains("[NOT SIGNED]"));
        Assert.Contains(reports, r => r.StartsWith("untrusted.exe") && r.Contains("[NOT SIGNED]"));
        Assert.Contains(reports, r => r.StartsWith("unsigned.exe") && r.Contains("[NOT SIGNED]"));
        Assert.Contains(reports, r => r.StartsWith("junk.exe") && r.Contains("[NOT SIGNED]"));
        Assert.Contains("Scan complete.", output);
    }

    [Fact]
    public void PromptAnswersMissingPathEmptyFolderAndExit()
    {
        string missing = Path.Combine(folder, "missing");

        // The folder is still empty here, so the second answer gives the no-files message, and the
        // final missing path comes after exit.
        string output = RunMain(missing + "\n" + folder + "\n EXIT \n" + missing + "\n");

        string error = "Error: The specified folder path does not exist. Please try again.";
        Assert.Contains(error, output);
        Assert.Equal(output.IndexOf(error), output.LastIndexOf(error)); // nothing is read after exit
        Assert.Contains($"No .exe files found in '{folder}'.", output);
        Assert.EndsWith("Exiting application." + Environment.NewLine, output);
    }

    [Fact]
    public void EndOfInputEndsTheProgram()
    {
        // Empty input makes the first read hit end of stream.
        Assert.EndsWith("Exiting application." + Environment.NewLine, RunMain(""));
    }
}
