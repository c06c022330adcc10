/*
 * Two Windows-only enums: the states a license can be in (trial, activated, expired, locked) and
 * the kind of license held.
 */
using Welredex.Domain.Entities;
using Welredex.Domain.Interfaces;
using Welredex.Application.Interfaces;
using System.Security.Cryptography;
using System.Management;
using Serilog;
using System.Runtime.Versioning;

namespace Welredex.Application.Services;

[SupportedOSPlatform("windows")]
public enum LicenseStatus
{
    Trial,
    Activated,
    Expired,
    Locked
}

[SupportedOSPlatform("windows")]
public enum LicenseType
{
    None,
    Annual,
    Lifetime
}
