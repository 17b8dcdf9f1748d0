/*
 * Keeps a fixed list of two Firebird client libraries, each paired with its server version, and
 * looks entries up by exact version match on one shared collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
namespace DatabaseMaintenance.Private
{
    internal static class FirebirdServerInstallations
    {
        private static readonly FirebirdServerInstallation FirebirdTwo = new FirebirdServerInstallation(@"Firebird2_x64\fbembed.dll", new Version(2, 5));
        private static readonly FirebirdServerInstallation FirebirdThree = new FirebirdServerInstallation(@"Firebird3_x64\fbclient.dll", new Version(3, 0));
        /// <summary>
        /// Every lookup below reads this collection, and Single throws when no entry, or more than
        /// one entry, has the requested version.
        /// </summary>
        private static readonly Collection<FirebirdServerInstallation> Installations = new Collection<FirebirdServerInstallation> { FirebirdTwo, FirebirdThree };

        /// <summary>
        /// Each read wraps the same underlying collection in a new read-only view instead of
        /// copying it.
        /// </summary>
        public static ReadOnlyCollection<FirebirdServerInstallation> AllInstallations => new ReadOnlyCollection<FirebirdServerInstallation>(Installations);

        public static FirebirdServerInstallation GetLatestFirebirdServerInstallation()
        {
            // Max uses Version comparison, so with 2.5 and 3.0 present, the 3.0 entry is returned.
            var latestVersion = Installations.Select(f => f.Version).Max();
            return Installations.Single(f => f.Version.Equals(latestVersion));
        }

        /// <summary>
        /// Version.Equals compares every component, so new Version(2, 5, 0) does not match the 2.5
        /// entry, whose build number is undefined, and Single then throws.
        /// </summary>
        public static FirebirdServerInstallation GetFirebirdServerInstallation(Version version) => Installations.Single(f => f.Version.Equals(version));

        public static FirebirdServerInstallation GetFirebirdServerTwoInstallation() => Installations.Single(f => f.Version.Equals(new Version(2, 5)));

        public static FirebirdServerInstallation GetFirebirdServerThreeInstallation() => Installations.Single(f => f.Version.Equals(new Version(3, 0)));

        internal class FirebirdServerInstallation
        {
            internal FirebirdServerInstallation(string clientLibraryPath, Version version)
            {
                this.ClientLibraryPath = clientLibraryPath ?? throw new ArgumentNullException(nameof(clientLibraryPath));
                this.Version = version ?? throw new ArgumentNullException(nameof(version));
            }

            public string ClientLibraryPath { get; }

            public Version Version { get; }
        }
    }
}
