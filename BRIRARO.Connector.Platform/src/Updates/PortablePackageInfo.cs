/*
 * Holds a portable package's runtime, version, executable path and optional update mode.
 */
using System;

namespace BRIRARO.Connector.Platform.Updates;

public sealed record PortablePackageInfo(
    string Runtime,
    Version Version,
    string ExecutableRelativePath,
    string? UpdateMode = null);
