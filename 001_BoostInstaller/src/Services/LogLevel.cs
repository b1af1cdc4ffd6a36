/*
 * Severity of a log entry; InstallPage maps each to a colour.
 */
namespace Boost.Installer.Services
{
    public enum LogLevel { Info, Success, Warning, Error, Detail }
}
