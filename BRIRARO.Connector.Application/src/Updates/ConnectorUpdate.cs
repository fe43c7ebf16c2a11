/*
 * Immutable value records describing an update's version, platform and downloadable package file.
 */
using System;

namespace BRIRARO.Connector.Application.Updates;

public sealed record UpdateAsset(string File, Uri Url, long SizeBytes, string Sha256);

public sealed record ConnectorUpdate(Version Version, string Platform, UpdateAsset Package);
