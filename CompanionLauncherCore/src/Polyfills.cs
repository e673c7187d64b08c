using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// netstandard2.1 has no regex source generator: the attribute keeps the pattern where it is
    /// written, and <see cref="Companion.Launcher.Core.GeneratedRegexes.For"/> builds it once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        public Regex Create() => new(pattern, options | RegexOptions.Compiled);
    }
}

namespace Companion.Launcher.Core
{
    internal static class GeneratedRegexes
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, Regex> Cache = new();

        /// <summary>The regex declared by the [GeneratedRegex] on <paramref name="owner"/>'s IdPattern.</summary>
        public static Regex For(Type owner) => Cache.GetOrAdd(owner, static type =>
            type.GetMethod("IdPattern", BindingFlags.NonPublic | BindingFlags.Static)!
                .GetCustomAttribute<GeneratedRegexAttribute>()!.Create());

        /// <summary>The code points of <paramref name="text"/>; a surrogate pair counts once.</summary>
        public static IEnumerable<int> EnumerateRunes(this string text)
        {
            for (var index = 0; index < text.Length; index++)
            {
                yield return char.ConvertToUtf32(text, index);
                if (char.IsHighSurrogate(text[index])) index++;
            }
        }
    }

    public static partial class Identity
    {
        private static partial Regex IdPattern() => GeneratedRegexes.For(typeof(Identity));
    }

#pragma warning disable CS0618
    public static partial class AchievementJsonReader
    {
        private static partial Regex IdPattern() => GeneratedRegexes.For(typeof(AchievementJsonReader));
    }
#pragma warning restore CS0618
}
