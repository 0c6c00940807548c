// HELPERS: read /work/main/stubs/00-READ-FIRST-HELPERS.md before writing stand-ins (rules: no published source, private compile check in /tmp, no git, no building src/stubs projects directly).
// Host stand-in: JetBrains code annotations. Markers only; nothing reads them.
using System;

namespace JetBrains.Annotations
{
    [AttributeUsage(AttributeTargets.All)] public sealed class CanBeNullAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class NotNullAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class UsedImplicitlyAttribute : Attribute { }
}
