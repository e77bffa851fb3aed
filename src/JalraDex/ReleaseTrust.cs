/*
 * Checks an update folder before it is used. Verify authenticates the manifest bytes with an RSA
 * SHA-256 signature against the embedded public key. It then parses them into a version and a
 * name-to-hash map that must cover exactly the allowed files. VerifyFolder adds per-file hash,
 * reparse-point and file-version checks on disk.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;

namespace JalraDex {
    // Ondertekende, expliciete update-allowlist.
    sealed class ReleaseManifest { internal string Version; internal readonly Dictionary<string,string> Files=
        new Dictionary<string,string>(StringComparer.Ordinal); }
    static class ReleaseTrust {
        /// <summary>
        /// The manifest must list each of these names exactly once, and no other names.
        /// VerifyFolder opens only manifest keys, so every path it combines is one of these names
        /// inside the folder.
        /// </summary>
        internal static readonly string[] AllowedFiles={"LorneLix.exe",
            "QuaveRiaBeheerDienst.exe","QuaveRia-Klanthulp-Windows-x64.exe",
            "QuaveRia-Klanthulp-Windows-x64.msh","QuaveRia.ico","LEESMIJ.txt","LICENSES.txt"};
        // RSA-SHA256-handtekening met QuaveRia-releasecertificaat.
        internal static ReleaseManifest Verify(byte[] body,byte[] signature) {
            // Size caps are checked before any crypto or parsing.
            if (body.Length>16384 || signature.Length>1024)
                throw new InvalidDataException("Ongeldige updatebeschrijving.");
            using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp=false;
                // RSA-publieksleutel.
                rsa.FromXmlString(ReleasePublicKey.Xml);
                if (!rsa.VerifyData(body,CryptoConfig.MapNameToOID("SHA256"),signature))
                    throw new InvalidDataException("De QuaveRia-handtekening van deze update klopt niet.");
            }
            ReleaseManifest r=new ReleaseManifest();
            HashSet<string> needed=new HashSet<string>(AllowedFiles,StringComparer.Ordinal);
            // Decoding is strict, so invalid UTF-8 throws. Removing CR lets CRLF manifests parse,
            // and blank lines are skipped.
            string text=new UTF8Encoding(false,true).GetString(body).Replace("\r","");
            foreach (string line in text.Split('\n')) if (line.Length>0) {
                if (line.StartsWith("version=",StringComparison.Ordinal)) {
                    if (r.Version!=null) throw new InvalidDataException();
                    string v=line.Substring(8); Version version;
                    if (!Version.TryParse(v,out version) || version.Revision!=-1 || version.Build<0)
                        throw new InvalidDataException();
                    r.Version=v;
                } else {
                    string[] p=line.Split('|');
                    // Remove fails for unknown names and for a second line with the same name, so
                    // duplicates are rejected. Each hash must be 64 lowercase hex digits.
                    if (p.Length!=2 || !needed.Remove(p[0]) || p[1].Length!=64) throw new InvalidDataException();
                    foreach (char c in p[1]) if ((c<'0'||c>'9')&&(c<'a'||c>'f')) throw new InvalidDataException();
                    r.Files.Add(p[0],p[1]);
                }
            }
            if (r.Version==null || needed.Count!=0) throw new InvalidDataException("De update is onvolledig.");
            return r;
        }
        // Schrijft niets; reparse points en afwijkende hashes zijn onvertrouwd.
        internal static ReleaseManifest VerifyFolder(string folder) {
            ReleaseManifest m=Verify(File.ReadAllBytes(Path.Combine(folder,"release-manifest.txt")),
                File.ReadAllBytes(Path.Combine(folder,"release-manifest.sig")));
            foreach (KeyValuePair<string,string> item in m.Files) {
                string path=Path.Combine(folder,item.Key);
                if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)
                    throw new InvalidDataException("Een updatebestand is doorverwezen.");
                using (SHA256 hash=SHA256.Create())
                using (FileStream f=File.OpenRead(path))
                    if (BitConverter.ToString(hash.ComputeHash(f)).Replace("-","").ToLowerInvariant()!=item.Value)
                        throw new InvalidDataException("Een updatebestand wijkt af: "+item.Key);
            }
            foreach (string exe in new[]{"LorneLix.exe","QuaveRiaBeheerDienst.exe"}) {
                var version=FileVersionInfo.GetVersionInfo(Path.Combine(folder,exe));
                // File versions carry a fourth part, so manifest version 1.2.3 requires
                // FileVersion 1.2.3.0.
                if (version.FileVersion!=m.Version+".0")
                    throw new InvalidDataException("Updateversies komen niet overeen.");
            }
            return m;
        }
    }
}
