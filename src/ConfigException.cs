/*
 * Declares a sealed exception type whose only data is the message given to its constructor.
 */
namespace SynergyClone;

internal sealed class ConfigException : Exception { public ConfigException(string msg) : base(msg) { } }
