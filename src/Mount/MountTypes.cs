using System.Diagnostics;
using S3Explorer.Models;

namespace S3Explorer.Mount;

/// <summary>Si el puente puede montar y, si no, qué decirle al usuario.</summary>
public sealed record MountStatus(bool Ready, string Message);

/// <summary>Qué montar y en qué letra.</summary>
public sealed record MountRequest(ConnectionProfile Profile, string Bucket, string Prefix, char Letter);

/// <summary>Una unidad montada y el proceso que la sostiene.</summary>
public sealed record ActiveMount(char Letter, MountRequest Request, Process Process);
