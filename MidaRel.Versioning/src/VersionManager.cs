using System;
using System.Reflection;

namespace MidaRel.Versioning
{
    public class VersionManager
    {
        public string GetVersion()
        {
            // The entry assembly can be null, for example when managed code is called from
            // unmanaged code, hence the fallbacks.
            var assembly = Assembly.GetEntryAssembly()
                ?? Assembly.GetCallingAssembly()
                ?? Assembly.GetExecutingAssembly();

            // Try to find a full semantic version from AssemblyInformationalVersionAttribute
            var informationalAttr = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            var informational = informationalAttr?.InformationalVersion;
            // A null or empty result means the attribute was missing or unparsable, so the
            // assembly version is used instead.
            var semantic = TryGetSemanticVersion(informational);
            if (!string.IsNullOrEmpty(semantic))
                return semantic!;

            // Fallback to the runtime AssemblyName.Version
            var version = assembly.GetName().Version;
            if (version is not null)
            {
                // Prefer precise representations depending on how many components are non-negative
                if (version.Build > -1)
                    return version.ToString(3);
                if (version.Minor > -1)
                    return version.ToString(2);
                return version.ToString(1);
            }

            // As a last resort, return "Unknown"
            return "Unknown";
        }

        public string GetBuildHash()
        {
            var assembly = Assembly.GetEntryAssembly()
                ?? Assembly.GetCallingAssembly()
                ?? Assembly.GetExecutingAssembly();

            // Prefer AssemblyInformationalVersionAttribute (e.g. "1.0.4071+a1b2c3d")
            var informationalAttr = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            var informational = informationalAttr?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                var plusIdx = informational.IndexOf('+');
                // A trailing '+' with nothing after it falls through to the environment variable
                // rather than returning an empty hash.
                if (plusIdx >= 0 && plusIdx + 1 < informational.Length)
                {
                    return informational.Substring(plusIdx + 1);
                }
            }

            // Fallback to environment variable used by CI (if any)
            var buildHash = Environment.GetEnvironmentVariable("BUILD_HASH");
            if (!string.IsNullOrWhiteSpace(buildHash))
                return buildHash.Trim();

            // GetFullVersion compares against this exact value to tell that no hash was found, so
            // both must change together.
            return "dev";
        }

        /// <summary>
        /// A version that is known and does not end in ".0", such as "1.2.3", is returned bare.
        /// Otherwise the build hash is added: "1.2.0" with hash "abc" gives "1.2.0+abc", and
        /// "Unknown" with no hash gives "Unknown-dev".
        /// </summary>
        public string GetFullVersion()
        {
            var version = GetVersion();
            var build = GetBuildHash();

            // A known version that does not end in ".0" is returned as is
            if (version != "Unknown" && !version.EndsWith(".0"))
                return version;

            // For unknown/fallback forms, include build hash
            if (build != "dev")
                return $"{version}+{build}";

            return $"{version}-dev";
        }

        private static string? TryGetSemanticVersion(string? informationalVersion)
        {
            if (string.IsNullOrWhiteSpace(informationalVersion))
                return null;

            // informationalVersion might look like "1.0.4071+a1b2c3d" or "1.0.4071"
            // Take the portion before the first '+' or '-'
            var core = informationalVersion!.Trim();
            // strip build metadata and pre-release suffix
            var metadataIndex = core.IndexOfAny(new[] { '+', '-' });
            // Only the first '+' or '-' counts, so "1.2.3-beta+abc" and "1.2.3+abc" both reduce to
            // "1.2.3".
            if (metadataIndex >= 0)
                core = core.Substring(0, metadataIndex);

            // Parse into Version and format accordingly
            if (!System.Version.TryParse(core, out var parsed))
                return null;

            // Produce precise semantic version depending on non-negative components
            if (parsed.Revision > -1)
            {
                // If the build number is missing, 0 keeps the four-part layout.
                var build = parsed.Build > -1 ? parsed.Build : 0;
                return FormattableString.Invariant($"{parsed.Major}.{parsed.Minor}.{build}.{parsed.Revision}");
            }

            if (parsed.Build > -1)
            {
                return parsed.ToString(3); // major.minor.build
            }

            if (parsed.Minor > -1)
            {
                return parsed.ToString(2); // major.minor
            }

            return parsed.ToString(1); // major only
        }
    }
}
