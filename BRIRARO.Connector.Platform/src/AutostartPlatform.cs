/*
 * Supported autostart platforms and a read, write and delete store for one autostart command.
 */
namespace BRIRARO.Connector.Platform;

public enum AutostartPlatform { Windows, Linux, MacOS }

public interface IConnectorAutostartRegistry
{
    string? Read();
    void Write(string command);
    void Delete();
}
