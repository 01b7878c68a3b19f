/*
 * Two language enums: a preference that may defer to System, and a concrete language without that
 * option; their numbers differ, so English is 1 in one and 0 in the other.
 */
namespace QuavoLio.Lookup.Contracts.Localization;

public enum AppLanguagePreference
{
    System = 0,
    English = 1,
    SimplifiedChinese = 2
}

public enum AppLanguage
{
    English = 0,
    SimplifiedChinese = 1
}
