using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.IO;

public class DigitalSignatureChecker
{
    // Define the GUID for WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

    // P/Invoke declaration for WinVerifyTrust
    [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = true)]
    private static extern bool WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

    /// <summary>
    /// Main method to handle console input and output.
    /// </summary>
    /// <param name="args">Command line arguments (not used in this console app).</param>
    public static void Main(string[] args)
    {
        Console.Title = "Digital Signature Checker";
        WriteColoredMessage("Digital Signature Checker", ConsoleColor.Yellow);
        Console.WriteLine(".");
        Console.WriteLine("---------------------------\n");

        while (true)
        {
            Console.Write("Please enter the folder path to scan (e.g. C:\\folder\\): ");
            string folderPath = Console.ReadLine();

            // ReadLine returns null at end of input, which ends the loop like "exit".
            if (folderPath == null || folderPath.Trim().ToLower() == "exit")
            {
                break;
            }

            if (!Directory.Exists(folderPath))
            {
                WriteColoredMessage("Error: The specified folder path does not exist. Please try again.", ConsoleColor.Red);
                Console.WriteLine();
                continue;
            }

            ProcessFolder(folderPath);

            Console.WriteLine("\nScan complete. \n");
        }
        Console.WriteLine("Exiting application.");
        // This keeps the console window open until a key is pressed.
        Console.ReadKey(); 
    }

    /// <summary>
    /// Processes all .exe files in a given folder and checks their digital signatures.
    /// </summary>
    /// <param name="folderPath">The path to the folder to scan.</param>
    private static void ProcessFolder(string folderPath)
    {
        try
        {
            // Only the top folder is scanned, and subfolders are ignored.
            string[] exeFiles = Directory.GetFiles(folderPath, "*.exe", SearchOption.TopDirectoryOnly);

            if (exeFiles.Length == 0)
            {
                WriteColoredMessage($"No .exe files found in '{folderPath}'.", ConsoleColor.Yellow);
                return;
            }

            Console.WriteLine($"\nScanning {exeFiles.Length} .exe files in '{folderPath}'...\n");

            foreach (string filePath in exeFiles)
            {
                Console.WriteLine($"--- Checking: {Path.GetFileName(filePath)} ---");

                try
                {
                    // Call the helper method to get certificate info using CreateFromSignedFile
                    X509Certificate2 cert = GetCertificateFromAuthenticodeSignature(filePath);

                    if (cert != null)
                    {
                        WriteColoredMessage("  [SIGNED] Digitally Signed", ConsoleColor.Green);
                        Console.WriteLine($"    Subject: {cert.Subject}");
                        Console.WriteLine($"    Issuer: {cert.Issuer}");
                        Console.WriteLine($"    Valid From: {cert.NotBefore}");
                        Console.WriteLine($"    Valid To: {cert.NotAfter}");
                        Console.WriteLine($"    Thumbprint: {cert.Thumbprint}");
                        Console.WriteLine($"    Serial Number: {cert.SerialNumber}");
                        Console.WriteLine($"    Hash Algorithm: {cert.SignatureAlgorithm.FriendlyName}");
                    }
                    else
                    {
                        // No certificate could be extracted from the file, or its signature does not verify.
                        WriteColoredMessage("  [NOT SIGNED] This executable is NOT digitally signed.", ConsoleColor.Red);
                    }
                }
                catch (FileNotFoundException)
                {
                    WriteColoredMessage($"  Error: File not found: {Path.GetFileName(filePath)}", ConsoleColor.Red);
                }
                catch (UnauthorizedAccessException)
                {
                    WriteColoredMessage($"  Error: Access denied to file: {Path.GetFileName(filePath)}. Run as administrator?", ConsoleColor.Red);
                }
                catch (Exception ex)
                {
                    // Catch-all for any other unexpected exceptions
                    WriteColoredMessage($"  An unexpected error occurred while checking {Path.GetFileName(filePath)}: {ex.Message}", ConsoleColor.Red);
                }
                Console.WriteLine(); // Add a newline for better readability between files
            }
        }
        catch (UnauthorizedAccessException)
        {
            WriteColoredMessage($"Error: Access denied to folder '{folderPath}'. Please ensure you have necessary permissions.", ConsoleColor.Red);
        }
        catch (DirectoryNotFoundException)
        {
            WriteColoredMessage($"Error: The specified folder path '{folderPath}' does not exist.", ConsoleColor.Red);
        }
        catch (Exception ex)
        {
            WriteColoredMessage($"An unexpected error occurred during folder processing: {ex.Message}", ConsoleColor.Red);
        }
    }

    /// <summary>
    /// Retrieves the X.509 certificate associated with Authenticode signature of an executable file.
    /// Uses a static method from X509Certificate for direct file signature extraction.
    /// </summary>
    /// <param name="filePath">The full path to the executable file.</param>
    /// <returns>An X509Certificate2 object if a certificate is found and the signature verifies, otherwise null.</returns>
    private static X509Certificate2 GetCertificateFromAuthenticodeSignature(string filePath)
    {
        try
        {
            // Use CreateFromSignedFile, which is designed to extract the certificate
            // from an embedded Authenticode signature in a PE file.
            X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));

            // The certificate is only extracted above. Verify the signature and the signer's chain (trusted, valid now),
            // then that the file still has the Authenticode digest that was signed.
            byte[] file = File.ReadAllBytes(filePath);
            // The PE header offset sits at 0x3C. Adding 24 skips the 4-byte "PE\0\0" signature and
            // the 20-byte COFF header to reach the optional header. A truncated or non-PE file
            // makes BitConverter throw here, and the general catch then returns null.
            int optionalHeader = BitConverter.ToInt32(file, 0x3C) + 24;
            // Magic 0x20B marks PE32+, whose data directories start at 112 rather than 96. The
            // certificate table is directory entry 4 of 8 bytes each, which gives 112 + 32 = 144
            // or 96 + 32 = 128.
            int certificateEntry = optionalHeader + (BitConverter.ToUInt16(file, optionalHeader) == 0x20B ? 144 : 128);
            // This directory entry holds a file offset, not an RVA, so it indexes the byte array
            // directly.
            int certificateTable = BitConverter.ToInt32(file, certificateEntry);
            SignedCms signature = new SignedCms();
            // The WIN_CERTIFICATE header is a 4-byte length, a 2-byte revision and a 2-byte type.
            // That length includes those 8 bytes, so both the start and the count drop 8.
            signature.Decode(file.Skip(certificateTable + 8).Take(BitConverter.ToInt32(file, certificateTable) - 8).ToArray());
            // Passing false checks the signer's chain as well as the signature, so an untrusted or
            // expired signer throws CryptographicException and ends in null.
            signature.CheckSignature(false);
            // Only the first signer is used, and its digest algorithm name (for example "sha256")
            // picks the hash.
            using (HashAlgorithm hash = HashAlgorithm.Create(signature.SignerInfos[0].DigestAlgorithm.FriendlyName))
            {
                // The digest covers the file except its checksum, its certificate table entry and the table itself.
                hash.TransformBlock(file, 0, optionalHeader + 64, null, 0);
                // This skips the 4-byte checksum at optional header + 64 and hashes up to the
                // certificate table entry.
                hash.TransformBlock(file, optionalHeader + 68, certificateEntry - optionalHeader - 68, null, 0);
                // This skips the 8-byte entry and hashes up to the start of the certificate table
                // itself.
                hash.TransformFinalBlock(file, certificateEntry + 8, certificateTable - certificateEntry - 8);
                byte[] content = signature.ContentInfo.Content;
                // The signed content ends with the file digest, so only its last hash-length bytes
                // are compared.
                if (!content.Skip(content.Length - hash.Hash.Length).SequenceEqual(hash.Hash))
                {
                    // A digest mismatch means the file changed after signing, so it is reported as
                    // not signed.
                    return null;
                }
            }

            return cert;
        }
        // Catch specific exceptions related to certificate issues (e.g., invalid format)
        catch (CryptographicException)
        {
            // This typically means the file carries no readable signature, or one that does not verify.
            return null;
        }
        catch (Exception)
        {
            // Catch other general exceptions during file access or processing
            // For example, if filePath is invalid.
            return null;
        }
    }

    /// <summary>
    /// Helper method to write messages to the console with a specified color.
    /// </summary>
    /// <param name="message">The message to display.</param>
    /// <param name="color">The console color for the message.</param>
    private static void WriteColoredMessage(string message, ConsoleColor color)
    {
        // The previous colour is restored afterwards so later plain output keeps the user's
        // colour.
        ConsoleColor originalColor = Console.ForegroundColor;
        Console.ForegroundColor = color;
        Console.WriteLine(message);
        Console.ForegroundColor = originalColor; // Revert to original color
    }
}
