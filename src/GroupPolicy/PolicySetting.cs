/*
 * Three-state policy value, numbered 0 to 2: off, on, or unconfigured.
 */
namespace GroupPolicy;

public enum PolicySetting
{
    Off = 0,
    On = 1,
    NotConfigured = 2,
}
