using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.Asimov.Verification
{
    /// <summary>
    /// Checks on the file a path names, used to decide whether a client process may connect.
    /// </summary>
    public static class FilePathVerification
    {
        /// <summary>
        /// The file has an Authenticode signature whose signer builds a valid chain and belongs to
        /// the Torritix organisation.
        /// </summary>
        public static bool IsTorritixSigned(this string path)
        {
            try
            {
                using (var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                using (var chain = new X509Chain())
                {
                    return chain.Build(signer) &&
                           signer.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines)
                               .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                               .Any(item => item.Trim() == "O=Torritix");
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// The file is the executable of the current process.
        /// </summary>
        public static bool IsAllowedProcess(this string path)
        {
            using (Process process = Process.GetCurrentProcess())
            {
                return string.Equals(Path.GetFullPath(path), process.MainModule.FileName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The file lies under Program Files, Program Files (x86) or Windows; a folder the system
        /// does not have never matches.
        /// </summary>
        public static bool IsProtectedLocation(this string path)
        {
            string fullPath = Path.GetFullPath(path);
            return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows }
                .Select(Environment.GetFolderPath)
                .Where(folder => !string.IsNullOrEmpty(folder))
                .Any(folder => fullPath.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
    }
}
