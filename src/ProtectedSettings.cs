/*
 * Holds a settings record (label, description, priority, flags and kind) together with an RSA
 * provider and two cached key byte arrays, and moves it to and from XML. Changing Description or
 * Priority clears the cached arrays, and the KeyData and KeyHash getters call
 * SettingsKeyLoader.Load(this) whenever their field is null. WriteXml reads the arrays through
 * those getters, so serializing can trigger a load. ReadXml assigns fields directly, bypassing the
 * Priority range check and the cache reset done by the setters.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class ProtectedSettings
{
    private string _label;
    private string _description;
    private int _priority;
    private bool _isEnabled;
    private ValueKind _kind;
    private bool _isDefault;
    private RSACryptoServiceProvider _rsaProvider;
    private byte[] _keyData;
    private byte[] _keyHash;

    public ProtectedSettings()
    {
        // Priority starts at the same lower bound that the Priority setter enforces.
        _priority = ConstantTable.Get(7);
        _isDefault = true;
        _rsaProvider = XmlCryptoHelper.CreateRsaProvider();
    }

    public string Label
    {
        get => _label; 
        set => _label = value;
    }

    public string Description
    {
        get => _description;
        set
        {
            if (value == _description) return;
            _description = value;
            // A new description replaces the RSA provider and drops both cached arrays, so the
            // next KeyData or KeyHash read reloads them.
            _rsaProvider = XmlCryptoHelper.CreateRsaProvider();
            _keyData = null;
            _keyHash = null;
        }
    }

    public int Priority
    {
        get => _priority;
        set
        {
            // Both bounds are inclusive, and the check runs before the equality short-circuit.
            if (value < ConstantTable.Get(7) || value > ConstantTable.Get(8))
                throw new ArgumentOutOfRangeException(StringTable.Get(30561), StringTable.Get(30485));

            if (value == _priority) return;
            // Clearing the cached arrays makes the next KeyData or KeyHash read call the loader
            // again.
            _keyData = null;
            _keyHash = null;
            _priority = value;
        }
    }

    public ValueKind Kind
    {
        get => _kind;
        set => _kind = value;
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }

    public bool IsDefault
    {
        get => _isDefault;
        set => _isDefault = value;
    }

    /// <summary>
    /// Level depends only on IsDefault and selects one of two table constants.
    /// </summary>
    public int Level => _isDefault
        ? ConstantTable.Get(10)
        : ConstantTable.Get(9);

    internal RSACryptoServiceProvider RsaProvider => _rsaProvider;

    internal byte[] KeyData
    {
        get
        {
            // Whatever Load leaves in the field is returned, so this getter can still return null.
            if (_keyData == null)
                SettingsKeyLoader.Load(this);
            return _keyData;
        }
        set => _keyData = value;
    }

    internal byte[] KeyHash
    {
        get
        {
            if (_keyHash == null)
                SettingsKeyLoader.Load(this);
            return _keyHash;
        }
        set => _keyHash = value;
    }

    public virtual void FromXml(string xml)
    {
        var reader = new XmlTextReader(xml, XmlNodeType.Element, null);
        // Setting XmlResolver to null stops external resources referenced by the XML from being
        // fetched.
        reader.XmlResolver = null;
        ReadXml(reader);
        reader.Close();
    }

    public virtual string ToXml(bool includePrivate)
    {
        var stringWriter = new StringWriter();
        var xmlWriter = new XmlTextWriter(stringWriter);
        WriteXml(xmlWriter, includePrivate);
        // The XML writer is closed before the text is read, so any buffered output reaches the
        // StringWriter first.
        xmlWriter.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    public virtual void ReadXml(XmlReader reader)
    {
        // Child elements may come in any order, and a repeated element overwrites the earlier
        // value. A missing element leaves the field unchanged, and an unknown element throws.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            string name = reader.Name;
            if (name == StringTable.Get(30683))
                _label = reader.ReadElementString();
            else if (name == StringTable.Get(30695))
                _description = reader.ReadElementString();
            else if (name == StringTable.Get(30671))
                XmlCryptoHelper.ReadRsaKeyXml(_rsaProvider, reader, StringTable.Get(30671));
            else if (name == StringTable.Get(30615))
                _keyData = XmlCryptoHelper.ReadNamedBase64Element(reader, StringTable.Get(30615));
            else if (name == StringTable.Get(30599))
                _keyHash = XmlCryptoHelper.ReadNamedBase64Element(reader, StringTable.Get(30599));
            else if (name == StringTable.Get(30659))
                _priority = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
            else if (name == StringTable.Get(30644))
                _isEnabled = bool.Parse(reader.ReadElementString());
            else if (name == StringTable.Get(30624))
                _kind = Enum.Parse<ValueKind>(reader.ReadElementString());
            else if (name == StringTable.Get(30293))
                _isDefault = bool.Parse(reader.ReadElementString());
            else
                throw new InvalidOperationException(string.Format(StringTable.Get(30279), reader.Name));
        }
        reader.ReadEndElement();
    }

    public virtual void WriteXml(XmlWriter writer, bool includePrivate)
    {
        writer.WriteStartElement(StringTable.Get(30229));
        writer.WriteElementString(StringTable.Get(30264), Label);
        // includePrivate controls both the description element and how much of the RSA key is
        // written.
        if (includePrivate)
            writer.WriteElementString(StringTable.Get(30252), Description);
        XmlCryptoHelper.WriteRsaKeyXml(RsaProvider, writer, StringTable.Get(30420), includePrivate);
        // These getters may call SettingsKeyLoader.Load before the arrays are Base64-encoded.
        writer.WriteElementString(StringTable.Get(30385), Convert.ToBase64String(KeyData));
        writer.WriteElementString(StringTable.Get(30348), Convert.ToBase64String(KeyHash));
        writer.WriteElementString(StringTable.Get(30397), Priority.ToString(CultureInfo.InvariantCulture));
        // The three optional elements are written only when they differ from the defaults:
        // IsEnabled true, Kind not the default value, and IsDefault false.
        if (IsEnabled)
            writer.WriteElementString(StringTable.Get(30369), IsEnabled.ToString(CultureInfo.InvariantCulture));
        if (Kind != default(ValueKind))
            writer.WriteElementString(StringTable.Get(28941), Kind.ToString());
        if (!IsDefault)
            writer.WriteElementString(StringTable.Get(28989), IsDefault.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndElement();
    }
}
