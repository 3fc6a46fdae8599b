/*
 * Models a license key string as a kind plus two trimmed text parts and converts both ways: Parse
 * maps the literal "su=0" to the none kind and splits "first&hash=second" into a valid key, and
 * BuildKey reverses this. Equality, hashing and the operators compare the model type, the kind and
 * both parts, so a parsed "su=0" equals Empty.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

internal class LicenseKey : IEquatable<LicenseKey?>
{
    
    /// <summary>
    /// Shared none-kind key with null parts; BuildKey renders it as "su=0".
    /// </summary>
    public static readonly LicenseKey Empty = new LicenseKey(LicenseType.none, null, null);
        
    readonly LicenseType kind;
    readonly string firstPart;
    readonly string secondPart;

    public LicenseKey(LicenseType licenseState, string? licenseDesc, string? licenseHash)
    {
        this.kind = licenseState;
        // Trimming makes " abc " and "abc" produce equal keys, while null stays null.
        this.firstPart = licenseDesc?.Trim();
        this.secondPart = licenseHash?.Trim();
    }

    protected virtual Type ModelType => typeof(LicenseKey);
    public LicenseType Kind
    {
        get
        {
            return this.kind;
        }
        init
        {
            this.kind = value;
        }
    }
    public string FirstPart => this.firstPart;
    public string SecondPart => this.secondPart;

    /// <summary>
    /// Always sets the valid kind; the parts are trimmed by the constructor.
    /// </summary>
    public static LicenseKey Create(string? desc, string? hash)
    {
        return new LicenseKey(LicenseType.valid, desc, hash);
    }
    
    public string BuildKey()
    {
        if (this.Kind == LicenseType.none)
            return "su=0";

        // A valid key needs both parts non-empty, e.g. "a" and "b" give "a&hash=b";
        // Parse("a&hash=") gives an empty second part, so BuildKey falls through to the empty
        // string.
        if (this.Kind == LicenseType.valid)
            if (!string.IsNullOrEmpty(this.FirstPart) && !string.IsNullOrEmpty(this.SecondPart))
                return this.FirstPart + "&hash=" + this.SecondPart;
        
        return string.Empty;
    }
    
    public static LicenseKey? Parse(string? licenseKey)
    {
        // Blank input returns null, not Empty, so callers treat it as having no key.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return null;

        // Only an exact match counts; " su=0" reaches the split, finds no separator and returns
        // null.
        if (licenseKey == "su=0")
            return new LicenseKey(LicenseType.none, null, null);

        // Splits on the whole separator string, so "a&hash=b&hash=c" yields three parts and the
        // text after the second separator is dropped.
        var partsAry = licenseKey.Split(["&hash="], StringSplitOptions.None);

        if (partsAry.Length < 2)
            return null;

        return new LicenseKey(LicenseType.valid, partsAry[0], partsAry[1]);
    }
    
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("DecodedLicenseKeyDTO");
        builder.Append(" { ");
        if (this.AppendMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    protected virtual bool AppendMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("LicenseState = ");
        builder.Append(this.Kind.ToString());
        builder.Append(", LicenseDesc = ");
        builder.Append((object?)this.FirstPart);
        builder.Append(", LicenseHash = ");
        builder.Append((object?)this.SecondPart);
        return true;
    }
    public static bool operator !=(LicenseKey? left, LicenseKey? right)
    {
        return !(left == right);
    }
    public static bool operator ==(LicenseKey? left, LicenseKey? right)
    {
        return left is not null ? left.Equals(right) : right is null;
    }
    public override int GetHashCode()
    {
        // Same folding as LicenseInfo, over model type, kind and both parts; null parts contribute
        // 0.
        return ((EqualityComparer<Type>.Default.GetHashCode(this.ModelType) * -1521134295 + EqualityComparer<LicenseType>.Default.GetHashCode(this.kind)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.firstPart)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.secondPart);
    }
    public override bool Equals(object? obj)
    {
        return this.Equals(obj as LicenseKey);
    }
    public virtual bool Equals(LicenseKey? other)
    {
        // Parts compare ordinally after the constructor's trimming, so case differences make keys
        // unequal.
        return (object?)this == other ||
        (other is not null &&
        this.ModelType == other.ModelType &&
        EqualityComparer<LicenseType>.Default.Equals(this.kind, other.kind) &&
        EqualityComparer<string>.Default.Equals(this.firstPart, other.firstPart) &&
        EqualityComparer<string>.Default.Equals(this.secondPart, other.secondPart));
    }
    public virtual LicenseKey Clone()
    {
        return new LicenseKey(this);
    }
    protected LicenseKey(LicenseKey original)
    {
        this.kind = original.kind;
        this.firstPart = original.firstPart;
        this.secondPart = original.secondPart;
    }
    /// <summary>
    /// Returns the stored trimmed parts, not the strings originally passed in.
    /// </summary>
    public void Deconstruct(out LicenseType licenseState, out string? licenseDesc, out string? licenseHash)
    {
        licenseState = this.Kind;
        licenseDesc = this.FirstPart;
        licenseHash = this.SecondPart;
    }
}
