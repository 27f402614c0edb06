// Stand-in for the Standard.Licensing package (not served by the package registry): only the
// members that ProductLicenseService calls, written from that caller.
//
// Licence text format of this stand-in: UTF-8 lines "Name=Value", in any order, blank lines ignored.
//   Id=<GUID>                       required
//   Quantity=<integer>              required
//   Customer=<name>                 optional
//   Feature.<name>=<value>          product features, read through ProductFeatures.Get(name)
//   Signature=<base64>              required, the last line: a DER ECDSA P-256 signature with
//                                   SHA-256 over the UTF-8 bytes of every line before it, each
//                                   trimmed, blank ones left out, joined with "\n".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Security;

namespace Standard.Licensing
{
    public sealed class License
    {
        private string signedContent = string.Empty;
        private byte[] signature = Array.Empty<byte>();

        private License()
        {
        }

        public Guid Id { get; private set; }
        public int Quantity { get; private set; }
        public Customer? Customer { get; private set; }
        public LicenseAttributes ProductFeatures { get; } = new LicenseAttributes();

        /// <summary>
        /// Throws FormatException on text that does not follow the format above.
        /// </summary>
        public static License Load(string text)
        {
            var lines = (text ?? string.Empty).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            if (lines.Length == 0 || !lines[lines.Length - 1].StartsWith("Signature=", StringComparison.Ordinal))
                throw new FormatException("The licence has no signature line at its end.");
            var license = new License
            {
                signedContent = string.Join("\n", lines.Take(lines.Length - 1)),
                signature = Convert.FromBase64String(lines[lines.Length - 1].Substring("Signature=".Length))
            };
            bool hasId = false, hasQuantity = false;
            foreach (var line in lines.Take(lines.Length - 1))
            {
                int separator = line.IndexOf('=');
                if (separator <= 0)
                    throw new FormatException("A licence line has no name: " + line);
                string name = line.Substring(0, separator), value = line.Substring(separator + 1);
                if (name == "Id") { license.Id = Guid.Parse(value); hasId = true; }
                else if (name == "Quantity") { license.Quantity = int.Parse(value); hasQuantity = true; }
                else if (name == "Customer") license.Customer = new Customer { Name = value };
                else if (name.StartsWith("Feature.", StringComparison.Ordinal)) license.ProductFeatures.Add(name.Substring("Feature.".Length), value);
                else throw new FormatException("Unknown licence line: " + name);
            }
            if (!hasId || !hasQuantity)
                throw new FormatException("The licence needs an Id and a Quantity.");
            return license;
        }

        /// <summary>
        /// publicKey is a base64 SubjectPublicKeyInfo; a key or signature that can't be read fails.
        /// </summary>
        public bool VerifySignature(string publicKey)
        {
            try
            {
                var signer = SignerUtilities.GetSigner("SHA256withECDSA");
                signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)));
                byte[] content = Encoding.UTF8.GetBytes(signedContent);
                signer.BlockUpdate(content, 0, content.Length);
                return signer.VerifySignature(signature);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Customer
    {
        public string Name { get; set; } = string.Empty;
    }

    public sealed class LicenseAttributes
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

        internal void Add(string name, string value) => values[name] = value;

        /// <summary>
        /// Returns null for a feature that the licence does not name.
        /// </summary>
        public string? Get(string name) => values.TryGetValue(name, out var value) ? value : null;
    }
}
