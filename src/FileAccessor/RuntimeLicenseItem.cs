using System;

namespace torneTec.SessionManagerGUI.FileAccessor
{
    /// <summary>
    /// Represents a runtime license item.
    /// </summary>
    public class RuntimeLicenseItem
    {
        /// <summary>
        /// The license kind.
        /// </summary>
        public enum LicenseKind
        {
            /// <summary>
            /// Unknown
            /// </summary>
            Undefined,
            /// <summary>
            /// Full
            /// </summary>
            Full,
            /// <summary>
            /// Evaluation
            /// </summary>
            Evaluation,
        };

        /// <summary>
        /// The license type.
        /// </summary>
        public enum LicenseType
        {
            /// <summary>
            /// This is the default for a new item. It is also set when the license id letter is not
            /// N, F or W.
            /// </summary>
            Undefined,
            /// <summary>
            /// Node
            /// </summary>
            Wibu,
            /// <summary>
            /// Network
            /// </summary>
            FlexNet,
            /// <summary>
            /// Free
            /// </summary>
            Free,
        };

        /// <summary>
        /// Gets or sets whether the license is valid.
        /// </summary>
        public bool Valid { get; set; }
        /// <summary>
        /// Gets or sets the license file line.
        /// </summary>
        public string LicenseFileLine { get; set; }

        /// <summary>
        /// Gets the license file line without whitespaces.
        /// </summary>
        public string LicenseFileLineNoWhiteSpace
        {
            get
            {
                // Lines that differ only in spacing give the same value here. A null
                // LicenseFileLine makes Regex.Replace throw.
                return System.Text.RegularExpressions.Regex.Replace(LicenseFileLine, @"\s", "");       
            }
        }

        /// <summary>
        /// Gets or sets the license file's feature.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the license kind.
        /// </summary>
        public LicenseKind Kind { get; set; }
        /// <summary>
        /// Gets the license kind as string.
        /// </summary>
        public string KindAsString
        {
            get
            {
                switch (Kind)
                {
                    case LicenseKind.Full:
                        return "Full";
                    case LicenseKind.Evaluation:
                        return "Evaluation";
                    case LicenseKind.Undefined:
                        // The log is written on every read of this property.
                        UserMessages.MessageHandler.GetInstance().WriteToLog(string.Format("Unknown license kind (undefined): '{0}'", LicenseFileLine), true);
                        return "Unknown license type";
                    default:
                        UserMessages.MessageHandler.GetInstance().WriteToLog(string.Format("Unknown license kind (default): '{0}'", LicenseFileLine), true);
                        return "Unknown license type";
                }
            }
        }

        /// <summary>
        /// Gets or sets the license type.
        /// </summary>
        public LicenseType Type { get; set; }
        /// <summary>
        /// Gets the license type as string.
        /// </summary>
        public string TypeAsString
        {
            get
            {
                switch (Type)
                {
                    case LicenseType.FlexNet:
                        return "FlexNet";
                    case LicenseType.Free:
                        return "Free License";
                    case LicenseType.Wibu:
                        return "WIBU";
                    case LicenseType.Undefined:
                        UserMessages.MessageHandler.GetInstance().WriteToLog(string.Format("Unknown license type (undefined): '{0}'", LicenseFileLine), true);
                        return "Unknown license type";
                    default:
                        UserMessages.MessageHandler.GetInstance().WriteToLog(string.Format("Unknown license type (default): '{0}'", LicenseFileLine), true);
                        return "Unknown license type";
                }
            }
        }
        /// <summary>
        /// Gets whether the license is network license.
        /// </summary>
        public bool IsNetworkLicense
        {
            // FlexNet comes from license ids with 'N' as the second character.
            get { return Type == LicenseType.FlexNet; }
        }

        /// <summary>
        /// Gets whether the license is node locked.
        /// </summary>
        public bool IsNodeLicense
        {
            // Wibu comes from license ids with 'W' as the second character.
            get { return Type == LicenseType.Wibu; }
        }

        /// <summary>
        /// Gets whether the license is a free license.
        /// </summary>
        public bool IsFreeLicense
        {
            get { return Type == LicenseType.Free; }
        }

        /// <summary>
        /// Gets or sets the expiration date.
        /// </summary>
        public string ExpirationDate { get; set; }

        /// <summary>
        /// Gets whether the expiration date signals a license has no time limitation.
        /// </summary>
        public bool IsPermanent
        {
            // Only an empty or whitespace date counts as permanent. An unparsable date does not.
            get { return string.IsNullOrWhiteSpace(ExpirationDate); }
        }

        /// <summary>
        /// Gets or sets the dongle number. Used for license node locking.
        /// </summary>
        public string DongleNumber { get; set; }

        /// <summary>
        /// Gets or sets the version information.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets the trimmed version, i.e. the version without a leading "vs" prefix.
        /// </summary>
        public string TrimmedVersion 
        { 
            get 
            {
                // The prefix match ignores case, so "VS 2.1" gives "2.1". A version without the
                // prefix is returned untrimmed.
                if (Version.ToLower().StartsWith("vs"))
                {
                    return Version.Substring(2).Trim();
                }
                return Version;
            } 
        }
        /// <summary>
        /// Gets or sets raw data.
        /// </summary>
        public string Info { get; set; }

        /// <summary>
        /// Gets or sets whether the license is active. Used by license usage view.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Compares both runtime license items for reference or value equality.
        /// </summary>
        /// <returns>True or false if not equal.</returns>
        public static bool operator !=(RuntimeLicenseItem a, RuntimeLicenseItem b)
        {
            return !RuntimeLicenseItem.IsIdenticalByValue(a, b);
        }

        /// <summary>
        /// Compares both runtime license items.
        /// </summary>
        /// <returns>True or false.</returns>
        public static bool operator ==(RuntimeLicenseItem a, RuntimeLicenseItem b)
        {
            // Kind and IsActive are not compared, so an active line and an inactive line with the
            // same fields are equal.
            return RuntimeLicenseItem.IsIdenticalByValue(a, b);
        }

        /// <summary>
        /// Compares both runtime license items for reference or value equality.
        /// </summary>
        /// <returns>True or false.</returns>
        static private bool IsIdenticalByValue(RuntimeLicenseItem a, RuntimeLicenseItem b)
        {
            // This check comes before the Valid check, so an invalid item still equals itself.
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            // The cast to object avoids recursing into the overloaded ==.
            if ((object)a == null || (object)b == null)
            {
                return false;
            }            
            // ---- compare
            if (!a.Valid || !b.Valid)
            {
                return false;
            }
            if (a.Name != b.Name)
            {
                return false;
            }
            if (a.Version != b.Version)
            {
                return false;
            }
            if (a.Type != b.Type)
            {
                return false;
            }
            if (a.ExpirationDate != b.ExpirationDate)
            {
                return false;
            }
            if (a.DongleNumber != b.DongleNumber)
            {
                return false;
            }
            if (a.Version != b.Version)
            {
                return false;
            }
            if (a.Info != b.Info)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares this with an runtime license item object and decides whether this license is stronger. 
        /// This means that this(!) license has a longer expiration date then the other one. 
        /// Only license must be identical except the expiration date.
        /// Is this license valid and the other not, then we see this one stronger.
        /// Is this license permanent, then we see this one stronger.
        /// Is other license permanent, then we see other one stronger.
        /// </summary>
        /// <param name="other">A runtime license item.</param>
        /// <returns>True or false.</returns>
        public bool IsOtherIdenticalButStronger(RuntimeLicenseItem other)
        {
            // Returns true only when other has the same name, version, type and dongle, and a
            // different date string, and is either permanent or expires later than this. Info and
            // Kind are not compared.
            if (this.IsPermanent)  // this license never expires. So we saw is stronger.
            {
                return false;
            }
            if (other == null)
            {
                return false;
            }
            if (!other.Valid)
            {
                return false;
            }
            if (Name != other.Name)
            {
                return false;
            }
            if (Version != other.Version)
            {
                return false;
            }
            if (Type != other.Type)
            {
                return false;
            }
            // Equal date strings are never stronger. Strings that differ only in format go on to
            // the date comparison below.
            if (ExpirationDate == other.ExpirationDate)
            {
                return false;
            }
            if (DongleNumber != other.DongleNumber)
            {
                return false;
            }
            if (Version != other.Version)
            {
                return false;
            }

            if (other.IsPermanent)  // other license never expires. So we saw other is stronger.
            {
                return true;
            }
            // An expired other is never stronger, even when this one has expired too.
            if (other.IsExpired)    // other license has expired, so we say this one is stronger.
            {
                return false;
            }

            // Both licenses temporary.
            var thisExpirationDateTime = this.ExpirationDateToDateTime();
            var otherExpirationDateTime = other.ExpirationDateToDateTime();
            if (thisExpirationDateTime.HasValue && otherExpirationDateTime.HasValue)
            {
                if (thisExpirationDateTime < otherExpirationDateTime)
                {
                    return true;
                }
                return false;
            }
            else
            {
                if (!thisExpirationDateTime.HasValue)
                {
                    UserMessages.MessageHandler.GetInstance().WriteToLog(string.Format("Stronger this: Failed parsing expiration date: '{0}', '{1}'", ExpirationDate, LicenseFileLine), true);
                }
                if (!otherExpirationDateTime.HasValue)
                {
                    UserMessages.MessageHandler.GetInstance().WriteToLog(string.Format("Stronger other: Failed parsing expiration date: '{0}', '{1}'", other.ExpirationDate, other.LicenseFileLine), true);
                }
                // If either date cannot be parsed, other is never counted as stronger.
                return false;
            }
        }

        /// <summary>
        /// Gets the hash code for this license item.
        /// </summary>
        /// <returns>The hash code as int.</returns>
        public override int GetHashCode()
        {
            // These are the fields IsIdenticalByValue compares, so equal items get equal hashes.
            // HashCode.Combine is seeded per process, so these values must not be stored between
            // runs.
            return HashCode.Combine(this.Name, this.Version, this.Type, this.ExpirationDate, this.DongleNumber, this.Info);
        }

        /// <summary>
        /// Compares this item with an object. The object is compared with the type
        /// of RuntimeLicenseItem.
        /// </summary>
        /// <param name="obj">The object to compare with.</param>
        /// <returns>True or False</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            RuntimeLicenseItem item = obj as RuntimeLicenseItem;
            if (item == null)
            {
                return false;
            }
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }
            return RuntimeLicenseItem.IsIdenticalByValue(this, item);
        }
        /// <summary>
        /// Caches the result of IsExpired. Only UpdateContent replaces it; setting ExpirationDate
        /// directly does not clear it.
        /// </summary>
        private bool? isExpired = null;

        /// <summary>
        /// Gets a nullable DateTime of the loaded expiration date.
        /// </summary>
        public DateTime? ExpirationDateAsDateTime
        {
            get { return this.ExpirationDateToDateTime(); }
        }

        private DateTime? ExpirationDateToDateTime()
        {
            DateTime? expirationDate = null;

            if (!string.IsNullOrWhiteSpace(this.ExpirationDate))
            {
                DateTime resultDateTime;
                // A fixed en-US format keeps the month and day order independent of the user's
                // culture.
                IFormatProvider format = System.Globalization.CultureInfo.GetCultureInfo("en-US").DateTimeFormat;
                if (DateTime.TryParse(this.ExpirationDate, format, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out resultDateTime))
                {

                    expirationDate = resultDateTime;
                }
                else
                {
                    // This runs on every call, so one bad date can be logged many times.
                    UserMessages.MessageHandler.GetInstance().WriteToLog(string.Format("Failed parsing expiration date: '{0}', '{1}'", ExpirationDate, this.LicenseFileLine), true);
                }
            }
            return expirationDate;
        }

        /// <summary>
        /// Gets whether the license item (represented as line in a license file) has expired.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                // Permanent licenses are never expired, and this result is not cached.
                if (string.IsNullOrWhiteSpace(this.ExpirationDate))
                {
                    return false;
                }
                if(!this.isExpired.HasValue)
                {
                    DateTime? expirationDate = ExpirationDateToDateTime();
                    if(expirationDate.HasValue)
                    {
                        // The date is compared with local time once. The cached result does not
                        // change if the application keeps running past the date.
                        this.isExpired = (expirationDate.HasValue) ? (expirationDate.Value < System.DateTime.Now) : (false);
                    }
                    else
                    {
                        UserMessages.MessageHandler.GetInstance().WriteToLog(string.Format("Failed parsing expiration date: '{0}', '{1}'", ExpirationDate, this.LicenseFileLine), true);
                        // An unparsable date counts as expired.
                        this.isExpired = true;
                    }
                    
                }
                return this.isExpired.Value;
            }
        }

        /// <summary>
        /// If the new item is valid and has the same type, dongle number and version as this
        /// then the content of this item is updated with the content of the new item.
        /// </summary>
        /// <param name="newItem">The new runtime license item</param>
        /// <returns>This item.</returns>
        internal RuntimeLicenseItem UpdateContent(RuntimeLicenseItem newItem)
        {
            // Matches on type, dongle number and version only, so Name may change. Valid, IsActive
            // and DongleNumber are kept. Returns this whether or not anything was updated.
            bool updated = true;
            if(updated) 
            {
                if(this.Type != newItem.Type)
                {
                    updated = false;
                }
            }
            if(updated) 
            {
                if(this.DongleNumber != newItem.DongleNumber)
                {
                    updated = false;
                }
            }
            if(updated) 
            {
                if(this.Version != newItem.Version)
                {
                    updated = false;
                }
            }
            if(updated) 
            {
                if(!newItem.Valid)
                {
                    updated = false;
                }
            }
            if(updated)
            {
                this.LicenseFileLine = newItem.LicenseFileLine;
                this.Name = newItem.Name;
                this.Kind = newItem.Kind;
                this.Type = newItem.Type;
                this.ExpirationDate = newItem.ExpirationDate;
                this.Version = newItem.Version;
                this.Info = newItem.Info;
                // Reading newItem.IsExpired evaluates and caches its result.
                this.isExpired = newItem.IsExpired;
            }
            return this;
        }
    }
}
