/*
 * Holds the installer's fixed settings: names, the DLC size manifest, download sources with their
 * SHA-256 values, folder names and the desktop path for shortcuts. Downloader reads ManualPageUrl
 * when a package can't be fetched, and DirectXSources reuses DirectX.WebSetupUrl.
 */
using System;

namespace BelvoVex
{
    public static class Config
    {
        public const string AppName = "BelvoVex Competitive Sniping IW4X Installer";

        public const string GameFolder = "IW4X";

        // DLC map files, space separated. Each entry is <file>|<exact size in bytes>.
        public const string DlcManifest = "mp_abandon.ff|81264661 mp_abandon_load.ff|24597 mp_alpha.ff|78422335 mp_alpha_load.ff|661 mp_backlot.ff|39185995 mp_backlot_load.ff|625 mp_bloc.ff|40386581 mp_bloc_load.ff|24597 mp_bloc_sh.ff|38265109 mp_bloc_sh_load.ff|24853 mp_bog_sh.ff|17056021 mp_bog_sh_load.ff|24853 mp_bravo.ff|74155121 mp_bravo_load.ff|661 mp_broadcast.ff|38164804 mp_broadcast_load.ff|626 mp_carentan.ff|46720856 mp_carentan_load.ff|625 mp_cargoship.ff|47980565 mp_cargoship_load.ff|24597 mp_cargoship_sh.ff|32022805 mp_cargoship_sh_load.ff|24853 mp_citystreets.ff|35250319 mp_citystreets_load.ff|628 mp_compact.ff|87777301 mp_compact_load.ff|24597 mp_complex.ff|62185493 mp_complex_load.ff|24597 mp_convoy.ff|37786536 mp_convoy_load.ff|624 mp_countdown.ff|33994496 mp_countdown_load.ff|627 mp_crash.ff|64634901 mp_crash_load.ff|24597 mp_crash_snow.ff|35103972 mp_crash_snow_load.ff|628 mp_crash_tropical.ff|38469909 mp_crash_tropical_load.ff|24853 mp_cross_fire.ff|72097813 mp_cross_fire_load.ff|24597 mp_dome.ff|75925923 mp_dome_load.ff|648 mp_estate_tropical.ff|41992469 mp_estate_tropical_load.ff|24853 mp_farm.ff|38535354 mp_farm_load.ff|623 mp_fav_tropical.ff|33841429 mp_fav_tropical_load.ff|24853 mp_firingrange.ff|39592213 mp_firingrange_load.ff|24853 mp_fuel2.ff|83845141 mp_fuel2_load.ff|24597 mp_hardhat.ff|78113849 mp_hardhat_load.ff|663 mp_killhouse.ff|57581589 mp_killhouse_load.ff|24597 mp_nuked.ff|24436757 mp_nuked_load.ff|24597 mp_nuked_shaders.ff|194253 mp_overgrown.ff|54894613 mp_overgrown_load.ff|24597 mp_paris.ff|84491390 mp_paris_load.ff|661 mp_pipeline.ff|36077977 mp_pipeline_load.ff|625 mp_plaza2.ff|88628658 mp_plaza2_load.ff|663 mp_rust_long.ff|30286101 mp_rust_long_load.ff|24853 mp_seatown.ff|89535974 mp_seatown_load.ff|663 mp_shipment.ff|24491203 mp_shipment_load.ff|631 mp_shipment_long.ff|21668117 mp_shipment_long_load.ff|24853 mp_showdown.ff|28717623 mp_showdown_load.ff|626 mp_storm.ff|83189781 mp_storm_load.ff|24597 mp_storm_spring.ff|45121813 mp_storm_spring_load.ff|24853 mp_strike.ff|78979093 mp_strike_load.ff|24597 mp_trailerpark.ff|67149845 mp_trailerpark_load.ff|24597 mp_underground.ff|92676461 mp_underground_load.ff|664 mp_vacant.ff|61489173 mp_vacant_load.ff|24597 mp_village.ff|92850204 mp_village_load.ff|663";

        // IW4X's own launcher
        public const string LauncherExe = "iw4x.exe";

        public const string TempFolder = "_pz_installer_temp";

        public const string HelpUrl = "https://docs.iw4x.io/";

        // The manual download page, offered when a package can't be downloaded.
        public const string ManualPageUrl = "https://downloads.example/downloads/";

        /// <summary>
        /// Each source list is a string array, the same shape as the sources parameter of
        /// Downloader.EnsurePackage. That method tries the entries in order and stops at the first
        /// one that downloads and verifies.
        /// </summary>
        public static readonly string[] BaseSources = {
            "https://downloads.example/downloads/packages/20261013/iw4x-base.zip",
        };
        public static readonly string[] DlcSources = {
            "https://downloads.example/downloads/packages/20261013/iw4x-dlc.zip",
        };
        // SHA-256 of the hosted archives.
        public static readonly string BaseSha256 = "6ec547f83fbc7b9cf520fcb4e78d0f5c6ffbbab732265eec02d5c476e7470113";
        /// <summary>
        /// Both hashes are 64 lowercase hex digits, the only form VerifyPackage accepts. If a
        /// hosted archive changes, its hash must change here too, or every download of it fails
        /// verification.
        /// </summary>
        public static readonly string DlcSha256 = "1292baf2086c77a43be988b1353e1912792c2ae35865e6627f208f9c17ff0392";

        /// <summary>
        /// Refers to the DirectX.WebSetupUrl constant rather than repeating the address.
        /// </summary>
        public static readonly string[] DirectXSources = { DirectX.WebSetupUrl };
        // The setup's SHA-256 isn't known here, so verification refuses it and the DirectX step is skipped.
        public static readonly string DirectXSha256 = null;

        /// <summary>
        /// userraw is also the folder where ZealPack installs the extra packs.
        /// </summary>
        public static readonly string[] SkipAlways = {
            "players",
            "userraw",
        };

        public static readonly string[] DlcSubdir = { "zone", "iw4x", "x86", "dlc" };

        /// <summary>
        /// Resolved once, when Config's static fields are first initialized, and not looked up
        /// again afterwards.
        /// </summary>
        public static readonly string ShortcutDirectory = Environment.GetFolderPath(
            Environment.SpecialFolder.DesktopDirectory);
    }
}
