/*
 * Static helpers for key files and license data: they write and read RSA key parameters as Base64
 * XML elements, convert bytes to and from hex or a table-driven base32 text, sign and verify SHA1
 * hashes with RSA, wrap a symmetric Key and IV in an RSA-encrypted, length-prefixed Base64 blob,
 * and encrypt string dictionaries as XML. The two static flags are process-wide: VerboseLogging
 * decides whether DeleteFileSafe rethrows or traces, and SkipDefaultProvider decides which
 * constructor CreateRsaProvider tries first. Output of EncryptSymmetricKey, EncryptDictionary and
 * EncryptString is read back by ImportEncryptedKey, DecryptDictionary and DecryptString, which
 * need the same RSA key or the same Key and IV. Defining TRACE keeps the Trace.WriteLine call in
 * WriteTrace compiled in.
 */
#define TRACE

using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal static class XmlCryptoHelper
{
    /// <summary>
    /// When true, DeleteFileSafe reports a failed delete through WriteTrace instead of rethrowing
    /// it.
    /// </summary>
    private static bool verboseLogging = true;
    /// <summary>
    /// When true, CreateRsaProvider skips its first constructor attempt and goes straight to the
    /// CspParameters path.
    /// </summary>
    private static bool skipDefaultProvider = false;
    private const String ReadableAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static bool VerboseLogging
    {
        get { return XmlCryptoHelper.verboseLogging; }
        set { XmlCryptoHelper.verboseLogging = value; }
    }

    public static bool SkipDefaultProvider
    {
        get { return XmlCryptoHelper.skipDefaultProvider; }
        set { XmlCryptoHelper.skipDefaultProvider = value; }
    }

    /// <summary>
    /// The hash comes from HashString, or from the table constant when text is null. It is reduced
    /// modulo a table constant and printed with the invariant culture, so equal text always gives
    /// the same bucket string on any machine or culture.
    /// </summary>
    public static string HashToBucket(string text)
    {
        int bucket = ((text == null) ? ConstantTable.xsv(0) : HashString(text));

        // C# remainder keeps the sign of the dividend, so a negative hash gives a negative
        // remainder; for instance -7 % 5 is -2, which Math.Abs turns into 2.
        bucket = Math.Abs(bucket % ConstantTable.xsv(25));
        return bucket.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns text with every character that occurs anywhere in removeChars dropped, keeping the
    /// order of the rest. A null text returns null. A null removeChars with a non-empty text throws
    /// at the IndexOf call.
    /// </summary>
    public static string StripCharacters(string text, string removeChars)
    {
        string source;
        int index;

        if (text == null)
            return null;

        StringBuilder sb = new StringBuilder();
        for (index = ConstantTable.xsv(0), source = text; index < source.Length; index += ConstantTable.xsv(2))
        {
            char current = source[index];

            if (removeChars.IndexOf(current, ConstantTable.xsv(0)) < ConstantTable.xsv(0))
                sb.Append(current);
        }

        return sb.ToString();
    }

    /// <summary>
    /// ReadElementString consumes the whole element and leaves the reader after it, which is why
    /// ReadRsaKeyXml can continue straight to the next child. Characters in the table string are
    /// removed first so they may appear inside the encoded text; anything else that is not Base64
    /// makes Convert.FromBase64String throw FormatException.
    /// </summary>
    public static byte[] ReadBase64Element(XmlReader reader)
    {
        string text = reader.ReadElementString();

        return Convert.FromBase64String(StripCharacters(text, StringTable.xsp(32555)));
    }

    /// <summary>
    /// Unlike ReadBase64Element, the element must carry the given name, otherwise ReadElementString
    /// throws XmlException.
    /// </summary>
    public static byte[] ReadNamedBase64Element(XmlReader reader, string name)
    {
        string text = reader.ReadElementString(name);

        return Convert.FromBase64String(StripCharacters(text, StringTable.xsp(32548)));
    }

    /// <summary>
    /// Convert.ToBase64String throws ArgumentNullException for null data, so every parameter
    /// written through here must be present.
    /// </summary>
    public static void WriteBase64Element(XmlWriter writer, string name, byte[] data)
    {
        writer.WriteElementString(name, Convert.ToBase64String(data));
    }

    /// <summary>
    /// ExportParameters(true) throws CryptographicException when the provider holds only a public
    /// key or cannot export its private part. The wrapper element always holds the modulus and
    /// exponent children.
    /// </summary>
    public static void WriteRsaKeyXml(RSACryptoServiceProvider rsa, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        RSAParameters parameters = rsa.ExportParameters(includePrivateParameters);

        writer.WriteStartElement(elementName);
        WriteBase64Element(writer, StringTable.xsp(32726), parameters.Modulus);
        WriteBase64Element(writer, StringTable.xsp(32545), parameters.Exponent);

        // The six private and CRT values are written only on request, so a public-only file
        // carries just two children.
        if (includePrivateParameters)
        {
            WriteBase64Element(writer, StringTable.xsp(32718), parameters.P);
            WriteBase64Element(writer, StringTable.xsp(32716), parameters.Q);
            WriteBase64Element(writer, StringTable.xsp(32714), parameters.DP);
            WriteBase64Element(writer, StringTable.xsp(32713), parameters.DQ);
            WriteBase64Element(writer, StringTable.xsp(32708), parameters.InverseQ);
            WriteBase64Element(writer, StringTable.xsp(32765), parameters.D);
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Each child element is matched to an RSAParameters field by its name length, then one
    /// character or the full table name, so children may come in any order. A repeated child
    /// overwrites the earlier value, and a missing one leaves its field null for ImportParameters
    /// to reject.
    /// </summary>
    public static void ReadRsaKeyXml(RSACryptoServiceProvider rsa, XmlReader reader, string elementName)
    {
        RSAParameters parameters = new RSAParameters();

        reader.ReadStartElement(elementName);

        // IsStartElement skips whitespace and reports whether the next node opens an element, so
        // the loop ends at the wrapper's end tag.
        while (reader.IsStartElement())
        {
            string name = reader.Name;

            if (name != null)
            {
                int length = name.Length;

                if (length == ConstantTable.xsv(2))
                {
                    char first = name[ConstantTable.xsv(0)];

                    if (first == ConstantTable.xsv(15))
                    {
                        parameters.D = ReadBase64Element(reader);
                        // continue skips the throw below; the reader is already past this child.
                        continue;
                    }
                    if (first == ConstantTable.xsv(13))
                    {
                        parameters.P = ReadBase64Element(reader);
                        continue;
                    }
                    if (first == ConstantTable.xsv(28))
                    {
                        parameters.Q = ReadBase64Element(reader);
                        continue;
                    }
                }
                else if (length == ConstantTable.xsv(18))
                {
                    char second = name[ConstantTable.xsv(2)];

                    if (second == ConstantTable.xsv(13))
                    {
                        parameters.DP = ReadBase64Element(reader);
                        continue;
                    }
                    if (second == ConstantTable.xsv(28))
                    {
                        parameters.DQ = ReadBase64Element(reader);
                        continue;
                    }
                }
                else if (length == ConstantTable.xsv(7))
                {
                    if (name == StringTable.xsp(32763))
                    {
                        parameters.Modulus = ReadBase64Element(reader);
                        continue;
                    }
                }
                else if (length == ConstantTable.xsv(16))
                {
                    char first = name[ConstantTable.xsv(0)];

                    if (first == ConstantTable.xsv(27) && name == StringTable.xsp(32744))
                    {
                        parameters.InverseQ = ReadBase64Element(reader);
                        continue;
                    }
                    if (first == ConstantTable.xsv(26) && name == StringTable.xsp(32755))
                    {
                        parameters.Exponent = ReadBase64Element(reader);
                        continue;
                    }
                }
            }

            // Any child that matched no branch, including one with a null name, stops the whole
            // import with this exception, and no parameters are imported.
            throw new InvalidOperationException(string.Format(StringTable.xsp(32667), reader.Name));
        }

        reader.ReadEndElement();

        // ImportParameters replaces the provider's current key and throws CryptographicException
        // if the collected values are not a consistent key.
        rsa.ImportParameters(parameters);
    }

    /// <summary>
    /// Each byte is formatted with the table format string in the invariant culture. A table
    /// separator is put before a byte whose index is above the first and divisible by the table
    /// step. Null data throws at data.Length.
    /// </summary>
    public static string ToHexString(byte[] data)
    {
        StringBuilder builder = new StringBuilder();

        for (int index = ConstantTable.xsv(0); index < data.Length; index += ConstantTable.xsv(2))
        {
            if (index > ConstantTable.xsv(0))
                if (index % ConstantTable.xsv(18) == 0)
                    builder.Append(StringTable.xsp(32703));

            builder.Append(data[index].ToString(StringTable.xsp(32701), CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Characters from the table string are removed before the length check. A null text, or a
    /// remaining length that is not a whole number of chunks, throws FormatException. Invalid
    /// digits make byte.Parse throw FormatException too.
    /// </summary>
    public static byte[] FromHexString(string text)
    {
        int charIndex;
        int byteIndex;

        string hex = StripCharacters(text, StringTable.xsp(32696));
        if (hex == null || !(hex.Length % ConstantTable.xsv(18) == 0))
            throw new FormatException(StringTable.xsp(32690));

        // PassThrough returns its argument unchanged, so the array has one byte per chunk.
        byte[] bytes = new byte[PassThrough(hex.Length / ConstantTable.xsv(18))];

        // The loop header moves byteIndex, and the body moves charIndex by one chunk width,
        // keeping the two in step.
        for (charIndex = ConstantTable.xsv(0), byteIndex = ConstantTable.xsv(0); charIndex < hex.Length; byteIndex += ConstantTable.xsv(2))
        {
            string pair = hex.Substring(charIndex, ConstantTable.xsv(18));
            bytes[byteIndex] = byte.Parse(pair, (NumberStyles)ConstantTable.xsv(29), CultureInfo.InvariantCulture);
            charIndex += ConstantTable.xsv(18);
        }

        return bytes;
    }

    /// <summary>
    /// bitOffset tracks where the next symbol starts inside the current byte, and each symbol value
    /// indexes the table alphabet. Bits are taken by shifting right, so the low bits of each byte
    /// are used first. Empty data gives an empty string.
    /// </summary>
    public static string ToBase32String(byte[] data)
    {
        int bitOffset, index;

        StringBuilder builder = new StringBuilder();
        byte value;

        bitOffset = ConstantTable.xsv(30);
        for (index = ConstantTable.xsv(0); index < data.Length; )
        {
            // The symbol runs past the current byte, so the missing high bits come from the next
            // byte. At the last byte there is no next byte and those bits stay zero.
            if (bitOffset > ConstantTable.xsv(16))
            {
                int current = index;
                index += ConstantTable.xsv(2);
                value = (byte)(data[current] >> (bitOffset - ConstantTable.xsv(30) & ConstantTable.xsv(31)));
                if (index != data.Length)
                    value = (byte)((byte)(data[index] << (ConstantTable.xsv(32) - bitOffset & ConstantTable.xsv(31))) >> ConstantTable.xsv(20) | value);
                bitOffset -= ConstantTable.xsv(20);
            }
            else if (bitOffset == ConstantTable.xsv(16))
            {
                int current = index;
                index += ConstantTable.xsv(2);
                value = (byte)(data[current] >> ConstantTable.xsv(20));
                bitOffset -= ConstantTable.xsv(20);
            }
            else
            {
                value = (byte)((byte)(data[index] << (ConstantTable.xsv(16) - bitOffset & ConstantTable.xsv(31))) >> ConstantTable.xsv(20));
                bitOffset += ConstantTable.xsv(30);
            }

            builder.Append(StringTable.xsp(32345)[value]);

            // A separator character is appended whenever the text length reaches a multiple of the
            // group size.
            int groupLength = builder.Length + ConstantTable.xsv(2);
            if (groupLength > ConstantTable.xsv(0) && groupLength % ConstantTable.xsv(30) == 0)
                builder.Append((char)ConstantTable.xsv(33));
        }

        // Drops a separator left at the very end, so the text never ends with one.
        if (builder.Length > ConstantTable.xsv(0) && builder[builder.Length - ConstantTable.xsv(2)] == ConstantTable.xsv(33))
            builder.Remove(builder.Length - ConstantTable.xsv(2), ConstantTable.xsv(2));

        return builder.ToString();
    }

    /// <summary>
    /// Separator characters are stripped, and the text is upper-cased with the current culture
    /// before lookup. A null text throws NullReferenceException at ToUpper. The output length is
    /// derived from the symbol count by multiply-then-divide, so any fractional byte is discarded.
    /// </summary>
    public static byte[] FromBase32String(string text)
    {
        int length, buffer;
        byte[] bytes;
        int charIndex, bitOffset, byteIndex;

        text = StripCharacters(text, StringTable.xsp(32374));
        text = text.ToUpper();
        length = text.Length * ConstantTable.xsv(30) / ConstantTable.xsv(16);
        bytes = new byte[length];

        // The first two symbols are loaded into buffer. Each pass emits the buffer's low byte,
        // shifts it out and refills with further symbols while fewer bits remain than the next
        // byte needs.
        if (text.Length >= ConstantTable.xsv(20))
        {
            buffer = StringTable.xsp(32368).IndexOf(text[ConstantTable.xsv(0)]) | StringTable.xsp(32368).IndexOf(text[ConstantTable.xsv(2)]) << ConstantTable.xsv(30);
            charIndex = ConstantTable.xsv(18);
            bitOffset = ConstantTable.xsv(23);

            for (byteIndex = ConstantTable.xsv(0); byteIndex < bytes.Length; byteIndex += ConstantTable.xsv(2))
            {
                bytes[byteIndex] = (byte)buffer;
                buffer = buffer >> ConstantTable.xsv(16);
                bitOffset -= ConstantTable.xsv(16);

                for (; bitOffset < ConstantTable.xsv(16) && charIndex < text.Length; bitOffset += ConstantTable.xsv(30))
                {
                    int current = charIndex;
                    charIndex += ConstantTable.xsv(2);
                    buffer |= StringTable.xsp(32368).IndexOf(text[current]) << (bitOffset & ConstantTable.xsv(31));
                }
            }

            return bytes;
        }

        // Shorter input takes this path: the first two symbols are combined into the first output
        // byte.
        bytes[ConstantTable.xsv(0)] = (byte)(StringTable.xsp(32368).IndexOf(text[ConstantTable.xsv(0)]) | StringTable.xsp(32368).IndexOf(text[ConstantTable.xsv(2)]) << ConstantTable.xsv(30));
        return bytes;
    }

    /// <summary>
    /// Only ValueKind.Base32 selects base32; every other kind gives hex. DecodeText makes the same
    /// choice, so both sides must use the same kind.
    /// </summary>
    public static string EncodeBytes(byte[] data, ValueKind kind)
    {
        if (kind == ValueKind.Base32)
            return ToBase32String(data);
        else
            return ToHexString(data);
    }

    public static byte[] DecodeText(string text, ValueKind kind)
    {
        if (kind == ValueKind.Base32)
            return FromBase32String(text);
        else
            return FromHexString(text);
    }

    /// <summary>
    /// The first attempt swallows any exception and leaves rsa null, which falls through to the
    /// CspParameters constructor. That constructor is only tried on Windows; elsewhere the method
    /// throws InvalidOperationException.
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider rsa = null;

        if (!SkipDefaultProvider)
        {
            try
            {
                rsa = new RSACryptoServiceProvider(ConstantTable.xsv(34));
            }
            catch
            { }
        }

        if (rsa == null)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new InvalidOperationException(StringTable.xsp(32273));

            CspParameters parameters = new CspParameters();
            parameters.Flags = (CspProviderFlags)ConstantTable.xsv(2);
            rsa = new RSACryptoServiceProvider(ConstantTable.xsv(34), parameters);
        }

        return rsa;
    }

    /// <summary>
    /// The data is hashed with SHA1 and only the hash is signed. VerifySignature hashes the same
    /// way, so the two can check each other.
    /// </summary>
    public static byte[] SignData(RSACryptoServiceProvider rsa, byte[] data)
    {
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(data);

        return rsa.SignHash(hash, null);
    }

    public static bool VerifySignature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(data);

        return rsa.VerifyHash(hash, null, signature);
    }

    /// <summary>
    /// Layout before Base64: the encrypted key length, the encrypted IV length, then the encrypted
    /// key and the encrypted IV. BitConverter writes the lengths in the machine's byte order, so
    /// the reader must have the same endianness.
    /// </summary>
    public static string EncryptSymmetricKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm)
    {
        byte[] encryptedKey, encryptedIv, result;
        int keyLength, ivLength;

        MemoryStream stream = new MemoryStream();
        // The padding flag is the same expression ImportEncryptedKey passes to Decrypt, so both
        // sides use the same padding.
        encryptedKey = rsa.Encrypt(algorithm.Key, ConstantTable.xsv(0) != 0);
        encryptedIv = rsa.Encrypt(algorithm.IV, ConstantTable.xsv(0) != 0);
        keyLength = encryptedKey.Length; ivLength = encryptedIv.Length;
        stream.Write(BitConverter.GetBytes(keyLength), ConstantTable.xsv(0), ConstantTable.xsv(19));
        stream.Write(BitConverter.GetBytes(ivLength), ConstantTable.xsv(0), ConstantTable.xsv(19));
        stream.Write(encryptedKey, ConstantTable.xsv(0), encryptedKey.Length);
        stream.Write(encryptedIv, ConstantTable.xsv(0), encryptedIv.Length);
        stream.Flush();
        result = stream.ToArray();

        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// The reads follow the write order of EncryptSymmetricKey exactly. Decrypt needs the private
    /// key matching the one used to encrypt, and assigning a Key or IV whose size the algorithm
    /// rejects throws CryptographicException.
    /// </summary>
    public static void ImportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm, string encoded)
    {
        byte[] data, lengthBuffer, encryptedKey, encryptedIv;
        MemoryStream stream;
        int keyLength, ivLength;

        data = Convert.FromBase64String(encoded);
        lengthBuffer = new byte[ConstantTable.xsv(19)];
        stream = new MemoryStream(data);
        stream.Read(lengthBuffer, ConstantTable.xsv(0), ConstantTable.xsv(19));
        keyLength = BitConverter.ToInt32(lengthBuffer, ConstantTable.xsv(0));
        stream.Read(lengthBuffer, ConstantTable.xsv(0), ConstantTable.xsv(19));
        ivLength = BitConverter.ToInt32(lengthBuffer, ConstantTable.xsv(0));
        encryptedKey = new byte[keyLength];
        stream.Read(encryptedKey, ConstantTable.xsv(0), keyLength);
        algorithm.Key = rsa.Decrypt(encryptedKey, ConstantTable.xsv(0) != 0);
        encryptedIv = new byte[ivLength];
        stream.Read(encryptedIv, ConstantTable.xsv(0), encryptedIv.Length);
        algorithm.IV = rsa.Decrypt(encryptedIv, ConstantTable.xsv(0) != 0);
    }

    /// <summary>
    /// Each entry becomes one element named by Key.ToString() with Value.ToString() as its text; a
    /// null value throws NullReferenceException. Hashtable order is unspecified, so element order
    /// may differ between calls.
    /// </summary>
    public static byte[] EncryptDictionary(SymmetricAlgorithm algorithm, Hashtable values)
    {
        MemoryStream stream = new MemoryStream();

        CryptoStream cryptoStream = new CryptoStream(stream, algorithm.CreateEncryptor(), (CryptoStreamMode)ConstantTable.xsv(2));
        XmlTextWriter writer = new XmlTextWriter(cryptoStream, Encoding.UTF8);

        writer.WriteStartElement(StringTable.xsp(32293));

        foreach (DictionaryEntry entry in values)
            writer.WriteElementString(entry.Key.ToString(), entry.Value.ToString());

        writer.WriteEndElement();
        // Closing the writer and the crypto stream writes the final padded block. ToArray must
        // therefore come after the closes; MemoryStream.ToArray still works on a closed stream.
        stream.Flush();
        writer.Close();
        cryptoStream.Close();

        return stream.ToArray();
    }

    /// <summary>
    /// The data is decrypted while it is parsed. Each child element's name becomes a key and its
    /// text the value, so a repeated name keeps the last value. A wrong Key or IV usually surfaces
    /// as CryptographicException or XmlException.
    /// </summary>
    public static Hashtable DecryptDictionary(SymmetricAlgorithm algorithm, byte[] data)
    {
        Hashtable values = new Hashtable();

        using (MemoryStream stream = new MemoryStream(data))
        using (CryptoStream cryptoStream = new CryptoStream(stream, algorithm.CreateDecryptor(), (CryptoStreamMode)ConstantTable.xsv(0)))
        using (XmlTextReader reader = new XmlTextReader(cryptoStream, (XmlNodeType)ConstantTable.xsv(2), null))
        {
            // With DTDs prohibited, any DOCTYPE in the decrypted text makes the reader throw
            // XmlException.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.ReadStartElement(StringTable.xsp(32476));

            while (reader.IsStartElement())
                values[reader.Name] = reader.ReadElementString();

            reader.ReadEndElement();
        }
        return values;
    }

    /// <summary>
    /// A fresh encryptor per call means no transform state is shared between calls. The algorithm's
    /// Key and IV must already be set, and DecryptString needs the same ones.
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm algorithm, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        return algorithm.CreateEncryptor().TransformFinalBlock(data, ConstantTable.xsv(0), data.Length);
    }

    public static string DecryptString(SymmetricAlgorithm algorithm, byte[] data)
    {
        byte[] decrypted = algorithm.CreateDecryptor().TransformFinalBlock(data, ConstantTable.xsv(0), data.Length);
        return Encoding.UTF8.GetString(decrypted);
    }

    /// <summary>
    /// The manifest resource is named by the assembly name plus one table suffix, with a second
    /// suffix as fallback. Its deserialised object array must hold a Hashtable at the table index.
    /// The first value whose trimmed key starts with the type's full name is returned; if the
    /// resource, the array shape or a match is missing, the result is null. With several matching
    /// keys, Hashtable order decides.
    /// </summary>
    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string LoadResourceByType(Assembly assembly, Type type)
    {
        string assemblyName, resourceName;
        Stream stream;
        string result = null;

        assemblyName = assembly.GetName().Name;
        resourceName = assemblyName + StringTable.xsp(32471);
        stream = assembly.GetManifestResourceStream(resourceName);

        if (stream == null)
        {
            resourceName = assemblyName + StringTable.xsp(32457);
            stream = assembly.GetManifestResourceStream(resourceName);
        }

        if (stream != null)
        {
#pragma warning disable SYSLIB0011
            IFormatter formatter = new BinaryFormatter();
            object[] items = formatter.Deserialize(stream) as object[];

            if (items != null)
            {
                Hashtable table = items[ConstantTable.xsv(2)] as Hashtable;
                if (table != null)
                {
                    foreach (DictionaryEntry entry in table)
                    {
                        string key = entry.Key as string;

                        if (key != null)
                        {
                            key = key.Trim();
                            if (key.IndexOf(type.FullName) == 0)
                            {
                                result = entry.Value as string;
                                break;
                            }
                        }
                    }
                }
            }
#pragma warning restore SYSLIB0011

            stream.Close();
        }

        return result;
    }

    /// <summary>
    /// Delete file helper
    /// </summary>
    internal static void DeleteFileSafe(string path)
    {
        // Checking File.Exists first makes a missing file a no-op. On failure, throw; rethrows
        // with the original stack when VerboseLogging is off; otherwise the error and path are
        // traced instead.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            if (!VerboseLogging)
                throw;

            string message = string.Format(DiagnosticMessages.wbe, ex.Message, path);
            WriteTrace(DiagnosticMessages.wbf, message);
        }
    }

    internal static void WriteTrace(string category, string message)
    {
        // Output is written only when the process is not user-interactive, such as a service, and
        // only because TRACE is defined at the top of the file.
        if (!Environment.UserInteractive)
            Trace.WriteLine(category + StringTable.xsp(32507) + message);
    }

    /// <summary>
    /// Returns the base path for this component.
    /// </summary>
    internal static string ResolveLicenseDirectory(LicenseContext context, Type type)
    {
        // A design-time ITypeResolutionService from the context is preferred. If it is missing or
        // yields no path, Path.GetDirectoryName(null) gives null and the assembly's own location,
        // or the app base directory for a null type, is used instead.
        string path = null;

        if (context != null)
        {
            if (type != null)
            {
                ITypeResolutionService resolver = (ITypeResolutionService) context.GetService(typeof(ITypeResolutionService));

                if (resolver != null)
                {
                    path = resolver.GetPathOfAssembly(type.Assembly.GetName());
                    path = Path.GetDirectoryName(path);
                }
            }
        }

        if (path == null)
        {
            if (type == null)
                path = AppDomain.CurrentDomain.BaseDirectory;
            else
                path = Path.GetDirectoryName(type.Assembly.Location);
        }

        return path;
    }

    internal static int PassThrough(int value)
    {
        return value;
    }

    internal static bool BytesEqual(byte[] first, byte[] second)
    {
        // Same reference, including both null, is equal. Otherwise a null or a length difference
        // is unequal, and the loop stops at the first differing byte.
        if (first == second)
            return true;

        if (first == null || second == null)
            return false;

        if (first.Length != second.Length)
            return false;

        for (int index = ConstantTable.xsv(0); index < first.Length; index += ConstantTable.xsv(2))
            if (first[index] != second[index])
                return false;

        return true;
    }

    internal static ushort ComputeChecksum(byte[] data)
    {
        // Same rolling hash as HashString, applied to bytes. A negative hash leaves a negative
        // remainder, and the cast to ushort wraps it, for instance -1 becomes 65535.
        int hash = ConstantTable.xsv(35);
        for (int index = ConstantTable.xsv(0); index < data.Length; index += ConstantTable.xsv(2))
        {
            int current = data[index];
            // The shift plus add multiplies hash by one plus a power of two; in the default
            // unchecked context overflow wraps silently.
            hash = ((hash << ConstantTable.xsv(30)) + hash) ^ current;
        }

        hash %= ConstantTable.xsv(10);
        return (ushort)hash;
    }

    /// <summary>
    /// Unlike string.GetHashCode, which .NET Core randomises per process, this hash depends only on
    /// the UTF-16 code units, so it is the same across runs.
    /// </summary>
    private static int HashString(string text)
    {
        int hash = ConstantTable.xsv(35);
        for (int index = ConstantTable.xsv(0); index < text.Length; index += ConstantTable.xsv(2))
        {
            int current = text[index];
            hash = ((hash << ConstantTable.xsv(30)) + hash) ^ current;
        }
        return hash;
    }

    /// <summary>
    /// The XML is parsed, written back out with the table Formatting value, and split on the three
    /// table separator strings. Malformed input makes LoadXml throw XmlException.
    /// </summary>
    private static string[] SplitIndentedXml(string xml)
    {
        StringWriter stringWriter;
        XmlTextWriter xmlWriter;
        XmlDocument document;
        string[] separators = new string[ConstantTable.xsv(20)];
        separators[ConstantTable.xsv(0)] = StringTable.xsp(32502);
        separators[ConstantTable.xsv(2)] = StringTable.xsp(32501);
        separators[ConstantTable.xsv(18)] = StringTable.xsp(32499);

        document = new XmlDocument();
        document.LoadXml(xml);

        stringWriter = new StringWriter();
        xmlWriter = new XmlTextWriter(stringWriter);
        xmlWriter.Formatting = (Formatting)ConstantTable.xsv(2);
        document.WriteTo(xmlWriter);

        return stringWriter.ToString().Split(separators, (StringSplitOptions)ConstantTable.xsv(0));
    }
}
