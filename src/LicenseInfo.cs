/*
 * Holds four immutable license values (an active flag, an optional expiry date, an optional seat
 * count and a holder string) and gives them value semantics. Equals, GetHashCode and the == and !=
 * operators all compare the runtime model type plus the same four fields, so instances with equal
 * values are interchangeable as dictionary keys. ToString labels the values with the constructor's
 * parameter names, while Clone and Deconstruct copy them out.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

internal class LicenseInfo : IEquatable<LicenseInfo?>
{
    readonly bool isActive;
    readonly DateOnly? expiryDate;
    readonly int? seatCount;
    readonly string holderName;
    
    /// <summary>
    /// Arguments map in order to IsActive, ExpiryDate, SeatCount and HolderName, and none of them
    /// is checked.
    /// </summary>
    public LicenseInfo(bool valid, DateOnly? licenseExpired, int? screenSharingMaxClients, string licenseHash)
    {
        this.isActive = valid;
        this.expiryDate = licenseExpired;
        this.seatCount = screenSharingMaxClients;
        this.holderName = licenseHash;
    }
    /// <summary>
    /// ModelType takes part in equality and hashing, so a subclass that overrides it never equals a
    /// base instance holding the same values.
    /// </summary>
    protected virtual Type ModelType => typeof(LicenseInfo);
    public bool IsActive
    {
        get
        {
            return this.isActive;
        }
        // An init accessor may write the readonly field only during construction or in an object
        // initializer.
        init
        {
            this.isActive = value;
        }
    }
    public DateOnly? ExpiryDate
    {
        get
        {
            return this.expiryDate;
        }
        init
        {
            this.expiryDate = value;
        }
    }
    public int? SeatCount
    {
        get
        {
            return this.seatCount;
        }
        init
        {
            this.seatCount = value;
        }
    }
    public string HolderName
    {
        get
        {
            return this.holderName;
        }
        init
        {
            this.holderName = value;
        }
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("LicenseValidationSuccessDto");
        stringBuilder.Append(" { ");
        // AppendMembers returns true, so a space sits before the brace, e.g.
        // "LicenseValidationSuccessDto { Valid = True, LicenseExpired = , ScreenSharingMaxClients
        // = 5, LicenseHash = x }" when no expiry is set, since a null nullable prints as empty.
        if (this.AppendMembers(stringBuilder)) stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }
    protected virtual bool AppendMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, instead
        // of overflowing during deeply nested ToString calls.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Valid = ");
        builder.Append(this.IsActive.ToString());
        builder.Append(", LicenseExpired = ");
        builder.Append(this.ExpiryDate.ToString());
        builder.Append(", ScreenSharingMaxClients = ");
        builder.Append(this.SeatCount.ToString());
        builder.Append(", LicenseHash = ");
        // Appending as object writes nothing for a null holder string rather than failing.
        builder.Append((object?)this.HolderName);
        return true;
    }
    public static bool operator !=(LicenseInfo? left, LicenseInfo? right)
    {
        return !(left == right);
    }
    public static bool operator ==(LicenseInfo? left, LicenseInfo? right)
    {
        // A null left side equals only a null right side; otherwise Equals handles a null right
        // side.
        return left is not null ? left.Equals(right) : right is null;
    }
    public override int GetHashCode()
    {
        // Each field's hash is folded in by multiplying the running value by -1521134295 and
        // adding; null fields hash to 0, and the fields match those in Equals so equal objects
        // hash alike.
        return (((EqualityComparer<Type>.Default.GetHashCode(this.ModelType) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.isActive)) * -1521134295 + EqualityComparer<DateOnly?>.Default.GetHashCode(this.expiryDate)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(this.seatCount)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.holderName);
    }
    public override bool Equals(object? obj)
    {
        // A null or non-LicenseInfo argument becomes null through "as", which makes the typed
        // Equals return false.
        return this.Equals(obj as LicenseInfo);
    }
    public virtual bool Equals(LicenseInfo? other)
    {
        // Reference identity short-circuits, and the holder strings compare ordinally and
        // case-sensitively.
        return (object?)this == other ||
        (other is not null &&
        this.ModelType == other.ModelType &&
        EqualityComparer<bool>.Default.Equals(this.isActive, other.isActive) &&
        EqualityComparer<DateOnly?>.Default.Equals(this.expiryDate, other.expiryDate) &&
        EqualityComparer<int?>.Default.Equals(this.seatCount, other.seatCount) &&
        EqualityComparer<string>.Default.Equals(this.holderName, other.holderName));
    }
    public virtual LicenseInfo Clone()
    {
        return new LicenseInfo(this);
    }

    protected LicenseInfo(LicenseInfo original)
    {
        this.isActive = original.isActive;
        this.expiryDate = original.expiryDate;
        this.seatCount = original.seatCount;
        this.holderName = original.holderName;
    }
    /// <summary>
    /// Out parameters follow constructor order, so "var (valid, expiry, seats, holder) = info"
    /// mirrors construction.
    /// </summary>
    public void Deconstruct(out bool valid, out DateOnly? licenseExpired, out int? screenSharingMaxClients, out string licenseHash)
    {
        valid = this.IsActive;
        licenseExpired = this.ExpiryDate;
        screenSharingMaxClients = this.SeatCount;
        licenseHash = this.HolderName;
    }
}
