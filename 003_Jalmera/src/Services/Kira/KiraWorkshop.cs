using System;

namespace Jalmera.Services.Kira;

/// <summary>
/// A KIRA workshop: its id, display name and kind.
/// </summary>
public sealed record KiraWorkshop( Guid Id, string Name, string Kind );
