/*
 * Holds program-wide fixed values: one text identifier for analytics and one shared list of
 * country entries, each pairing a two-letter upper-case code with a display name. Both members are
 * static, so any code reaches them as Constants.Name without creating anything or calling a setup
 * method first. The list's element type comes from the Podcasts.Pages namespace imported just
 * below, which is the only reason for that using directive. The list is built once, during type
 * initialization, and the same instance is then handed to every reader for the rest of the
 * process.
 */
using Podcasts.Pages;

namespace Podcasts.Infra;

/// <summary>
/// Being static, the class cannot be instantiated or inherited and holds only shared members. It
/// declares no static constructor, so the runtime may run the list's field initializer at any point
/// before the first read of AvailableLanguages, not at a guaranteed moment. A maintainer should
/// therefore not put initialization that depends on ordering or side effects into this class.
/// </summary>
public static class Constants
{
    /// <summary>
    /// As a const, this value is copied into every referencing call site at compile time, so other
    /// assemblies keep the old text until they are rebuilt after a change here. Reading it also
    /// never touches the class at run time, so it does not trigger building the country list below.
    /// Callers receive exactly the literal written here, with no lookup or configuration step in
    /// between.
    /// </summary>
    public const string GOOGLE_ANALYTICS_TRACKER_ID_iOS = "";
    /// <summary>
    /// The readonly modifier only stops the field from being pointed at another list. The list's
    /// contents can still be changed, and because one instance is shared, an Add, Remove or Sort
    /// from any caller is seen by every later reader. Enumeration yields the entries in the written
    /// order, and nothing here sorts them, so a screen that needs alphabetical order by name should
    /// sort a copy where it is used. A lookup such as AvailableLanguages.Find(x =&gt; x.Code ==
    /// "US") scans the list from the start and returns the first match, or the element type's
    /// default when no entry matches.
    /// </summary>
    public static readonly List<AvailableLanguage> AvailableLanguages =
    [
        new()
        {
            // Each entry is created with the element type's parameterless constructor, after which
            // the object initializer sets Code and Country as two independent values. Nothing
            // checks that a code and its name agree, so when editing an entry, both must be
            // changed together. Codes are stored in upper case, and an ordinary == or ordinal
            // comparison is case-sensitive: "us" would not match "US", so callers matching user or
            // device input should normalise its case first.
            Code = "AE",
            Country = "United Arab Emirates"
        },
        new()
        {
            Code = "AG",
            Country = "Antigua and Barbuda"
        },
        new()
        {
            Code = "AI",
            Country = "Anguilla"
        },
        new()
        {
            Code = "AL",
            Country = "Albania"
        },
        new()
        {
            Code = "AM",
            Country = "Armenia"
        },
        new()
        {
            Code = "AO",
            Country = "Angola"
        },
        new()
        {
            Code = "AR",
            Country = "Argentina"
        },
        new()
        {
            Code = "AT",
            Country = "Austria"
        },
        new()
        {
            Code = "AU",
            Country = "Australia"
        },
        new()
        {
            Code = "AZ",
            Country = "Azerbaijan"
        },
        new()
        {
            Code = "BB",
            Country = "Barbados"
        },
        new()
        {
            Code = "BE",
            Country = "Belgium"
        },
        new()
        {
            Code = "BF",
            Country = "Burkina-Faso"
        },
        new()
        {
            Code = "BG",
            Country = "Bulgaria"
        },
        new()
        {
            Code = "BH",
            Country = "Bahrain"
        },
        new()
        {
            Code = "BJ",
            Country = "Benin"
        },
        new()
        {
            Code = "BM",
            Country = "Bermuda"
        },
        new()
        {
            Code = "BN",
            Country = "Brunei Darussalam"
        },
        new()
        {
            Code = "BO",
            Country = "Bolivia"
        },
        new()
        {
            Code = "BR",
            Country = "Brazil"
        },
        new()
        {
            Code = "BS",
            Country = "Bahamas"
        },
        new()
        {
            Code = "BT",
            Country = "Bhutan"
        },
        new()
        {
            Code = "BW",
            Country = "Botswana"
        },
        new()
        {
            Code = "BY",
            Country = "Belarus"
        },
        new()
        {
            Code = "BZ",
            Country = "Belize"
        },
        new()
        {
            Code = "CA",
            Country = "Canada"
        },
        new()
        {
            Code = "CG",
            Country = "Republic of the Congo"
        },
        new()
        {
            Code = "CH",
            Country = "Switzerland"
        },
        new()
        {
            Code = "CL",
            Country = "Chile"
        },
        new()
        {
            Code = "CN",
            Country = "China"
        },
        new()
        {
            Code = "CO",
            Country = "Colombia"
        },
        new()
        {
            Code = "CR",
            Country = "Costa Rica"
        },
        new()
        {
            Code = "CV",
            Country = "Cape Verde"
        },
        new()
        {
            Code = "CY",
            Country = "Cyprus"
        },
        new()
        {
            Code = "CZ",
            Country = "Czech Republic"
        },
        new()
        {
            Code = "DE",
            Country = "Germany"
        },
        new()
        {
            Code = "DK",
            Country = "Denmark"
        },
        new()
        {
            Code = "DM",
            Country = "Dominica"
        },
        new()
        {
            Code = "DO",
            Country = "Dominican Republic"
        },
        new()
        {
            Code = "DZ",
            Country = "Algeria"
        },
        new()
        {
            Code = "EC",
            Country = "Ecuador"
        },
        new()
        {
            Code = "EE",
            Country = "Estonia"
        },
        new()
        {
            Code = "EG",
            Country = "Egypt"
        },
        new()
        {
            Code = "ES",
            Country = "Spain"
        },
        new()
        {
            Code = "FI",
            Country = "Finland"
        },
        new()
        {
            Code = "FJ",
            Country = "Fiji"
        },
        new()
        {
            Code = "FM",
            Country = "Federated States of Micronesia"
        },
        new()
        {
            Code = "FR",
            Country = "France"
        },
        new()
        {
            Code = "GB",
            Country = "Great Britain"
        },
        new()
        {
            Code = "GD",
            Country = "Grenada"
        },
        new()
        {
            Code = "GH",
            Country = "Ghana"
        },
        new()
        {
            Code = "GM",
            Country = "Gambia"
        },
        new()
        {
            Code = "GR",
            Country = "Greece"
        },
        new()
        {
            Code = "GT",
            Country = "Guatemala"
        },
        new()
        {
            Code = "GW",
            Country = "Guinea Bissau"
        },
        new()
        {
            Code = "GY",
            Country = "Guyana"
        },
        new()
        {
            Code = "HK",
            Country = "Hong Kong"
        },
        new()
        {
            Code = "HN",
            Country = "Honduras"
        },
        new()
        {
            Code = "HR",
            Country = "Croatia"
        },
        new()
        {
            Code = "HU",
            Country = "Hungaria"
        },
        new()
        {
            Code = "ID",
            Country = "Indonesia"
        },
        new()
        {
            Code = "IE",
            Country = "Ireland"
        },
        new()
        {
            Code = "IL",
            Country = "Israel"
        },
        new()
        {
            Code = "IN",
            Country = "India"
        },
        new()
        {
            Code = "IS",
            Country = "Iceland"
        },
        new()
        {
            Code = "IT",
            Country = "Italy"
        },
        new()
        {
            Code = "JM",
            Country = "Jamaica"
        },
        new()
        {
            Code = "JO",
            Country = "Jordan"
        },
        new()
        {
            Code = "JP",
            Country = "Japan"
        },
        new()
        {
            Code = "KE",
            Country = "Kenya"
        },
        new()
        {
            Code = "KG",
            Country = "Krygyzstan"
        },
        new()
        {
            Code = "KH",
            Country = "Cambodia"
        },
        new()
        {
            Code = "KN",
            Country = "Saint Kitts and Nevis"
        },
        new()
        {
            Code = "KR",
            Country = "South Korea"
        },
        new()
        {
            Code = "KW",
            Country = "Kuwait"
        },
        new()
        {
            Code = "KY",
            Country = "Cayman Islands"
        },
        new()
        {
            Code = "KZ",
            Country = "Kazakhstan"
        },
        new()
        {
            Code = "LA",
            Country = "Laos"
        },
        new()
        {
            Code = "LB",
            Country = "Lebanon"
        },
        new()
        {
            Code = "LC",
            Country = "Saint Lucia"
        },
        new()
        {
            Code = "LK",
            Country = "Sri Lanka"
        },
        new()
        {
            Code = "LR",
            Country = "Liberia"
        },
        new()
        {
            Code = "LT",
            Country = "Lithuania"
        },
        new()
        {
            Code = "LU",
            Country = "Luxembourg"
        },
        new()
        {
            Code = "LV",
            Country = "Latvia"
        },
        new()
        {
            Code = "MD",
            Country = "Moldova"
        },
        new()
        {
            Code = "MG",
            Country = "Madagascar"
        },
        new()
        {
            Code = "MK",
            Country = "Macedonia"
        },
        new()
        {
            Code = "ML",
            Country = "Mali"
        },
        new()
        {
            Code = "MN",
            Country = "Mongolia"
        },
        new()
        {
            Code = "MO",
            Country = "Macau"
        },
        new()
        {
            Code = "MR",
            Country = "Mauritania"
        },
        new()
        {
            Code = "MS",
            Country = "Montserrat"
        },
        new()
        {
            Code = "MT",
            Country = "Malta"
        },
        new()
        {
            Code = "MU",
            Country = "Mauritius"
        },
        new()
        {
            Code = "MW",
            Country = "Malawi"
        },
        new()
        {
            Code = "MX",
            Country = "Mexico"
        },
        new()
        {
            Code = "MY",
            Country = "Malaysia"
        },
        new()
        {
            Code = "MZ",
            Country = "Mozambique"
        },
        new()
        {
            Code = "NA",
            Country = "Namibia"
        },
        new()
        {
            Code = "NE",
            Country = "Niger"
        },
        new()
        {
            Code = "NG",
            Country = "Nigeria"
        },
        new()
        {
            Code = "NI",
            Country = "Nicaragua"
        },
        new()
        {
            Code = "NL",
            Country = "Netherlands"
        },
        new()
        {
            Code = "NP",
            Country = "Nepal"
        },
        new()
        {
            Code = "NO",
            Country = "Norway"
        },
        new()
        {
            Code = "NZ",
            Country = "New Zealand"
        },
        new()
        {
            Code = "OM",
            Country = "Oman"
        },
        new()
        {
            Code = "PA",
            Country = "Panama"
        },
        new()
        {
            Code = "PE",
            Country = "Peru"
        },
        new()
        {
            Code = "PG",
            Country = "Papua New Guinea"
        },
        new()
        {
            Code = "PH",
            Country = "Philippines"
        },
        new()
        {
            Code = "PK",
            Country = "Pakistan"
        },
        new()
        {
            Code = "PL",
            Country = "Poland"
        },
        new()
        {
            Code = "PT",
            Country = "Portugal"
        },
        new()
        {
            Code = "PW",
            Country = "Palau"
        },
        new()
        {
            Code = "PY",
            Country = "Paraguay"
        },
        new()
        {
            Code = "QA",
            Country = "Qatar"
        },
        new()
        {
            Code = "RO",
            Country = "Romania"
        },
        new()
        {
            Code = "RU",
            Country = "Russia"
        },
        new()
        {
            Code = "SA",
            Country = "Saudi Arabia"
        },
        new()
        {
            Code = "SB",
            Country = "Soloman Islands"
        },
        new()
        {
            Code = "SC",
            Country = "Seychelles"
        },
        new()
        {
            Code = "SE",
            Country = "Sweden"
        },
        new()
        {
            Code = "SG",
            Country = "Singapore"
        },
        new()
        {
            Code = "SI",
            Country = "Slovenia"
        },
        new()
        {
            Code = "SK",
            Country = "Slovakia"
        },
        new()
        {
            Code = "SL",
            Country = "Sierra Leone"
        },
        new()
        {
            Code = "SN",
            Country = "Senegal"
        },
        new()
        {
            Code = "SR",
            Country = "Suriname"
        },
        new()
        {
            Code = "ST",
            Country = "Sao Tome e Principe"
        },
        new()
        {
            Code = "SV",
            Country = "El Salvador"
        },
        new()
        {
            Code = "SZ",
            Country = "Swaziland"
        },
        new()
        {
            Code = "TC",
            Country = "Turks and Caicos Islands"
        },
        new()
        {
            Code = "TD",
            Country = "Chad"
        },
        new()
        {
            Code = "TH",
            Country = "Thailand"
        },
        new()
        {
            Code = "TJ",
            Country = "Tajikistan"
        },
        new()
        {
            Code = "TM",
            Country = "Turkmenistan"
        },
        new()
        {
            Code = "TN",
            Country = "Tunisia"
        },
        new()
        {
            Code = "TR",
            Country = "Turkey"
        },
        new()
        {
            Code = "TT",
            Country = "Republic of Trinidad and Tobago"
        },
        new()
        {
            Code = "TW",
            Country = "Taiwan"
        },
        new()
        {
            Code = "TZ",
            Country = "Tanzania"
        },
        new()
        {
            Code = "UA",
            Country = "Ukraine"
        },
        new()
        {
            Code = "UG",
            Country = "Uganda"
        },
        new()
        {
            Code = "US",
            Country = "United States of America"
        },
        new()
        {
            Code = "UY",
            Country = "Uruguay"
        },
        new()
        {
            Code = "UZ",
            Country = "Uzbekistan"
        },
        new()
        {
            Code = "VC",
            Country = "Saint Vincent and the Grenadines"
        },
        new()
        {
            Code = "VE",
            Country = "Venezuela"
        },
        new()
        {
            Code = "VG",
            Country = "British Virgin Islands"
        },
        new()
        {
            Code = "VN",
            Country = "Vietnam"
        },
        new()
        {
            Code = "YE",
            Country = "Yemen"
        },
        new()
        {
            Code = "ZA",
            Country = "South Africa"
        },
        new()
        {
            Code = "ZW",
            Country = "Zimbabwe"
        }
    ];
}
