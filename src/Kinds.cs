/*
 * Enums for hit categories and the status kinds that immunity checks accept.
 */
namespace ZephyrPassives
{
    internal enum HitKind { Physical, Special, Magic }
    internal enum StatusKind { Poison, Stone }
}
