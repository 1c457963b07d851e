/*
 * Hooks the camera service into the MelonLoader lifecycle. Initialisation attaches logging,
 * resolves a storage folder and builds the service; the later update, late update and fixed update
 * callbacks forward to it, each wrapped so that an exception is logged instead of escaping into
 * the loader. A failed startup leaves the service null, which turns every later callback into a
 * no-op for the rest of the session. Quit and unload both shut the service down, and whichever
 * runs first clears the field so the other skips.
 */
using System;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace BonelabCinematicCamera.Core
{
    public sealed class ModEntry : MelonMod
    {
        private CameraModService _service;

        /// <summary>
        /// Null unless startup threw; holds the exception text from ModLog.Describe.
        /// </summary>
        public static string FatalStartupError { get; private set; }

        private static string DescribeAssembly()
        {
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                // Location is empty for assemblies loaded from memory, so the file check guards
                // FileInfo.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return "assembly location unavailable";
                }

                FileInfo info = new FileInfo(path);
                return "Loaded from " + info.Name + ", " + info.Length + " bytes, "
                    + "written " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + ".";
            }
            catch (Exception ex)
            {
                // The catch keeps this diagnostic from ever throwing into the startup path.
                return "assembly details unavailable: " + ModLog.Describe(ex);
            }
        }

        public override void OnInitializeMelon()
        {
            // Attached first so that messages during startup, including the failure report, use
            // this mod's logger.
            ModLog.Attach(LoggerInstance);

            try
            {
                // May be null if neither data location could be read.
                string userDataDir = ResolveUserDataDirectory();

                _service = new CameraModService(userDataDir);
                _service.Initialise();

                ModLog.Info(
                    "Cinematic Camera" + " v" + "1.15.2" + " initialised. "
                    + DescribeAssembly());
            }
            catch (Exception ex)
            {
                FatalStartupError = ModLog.Describe(ex);
                ModLog.Error("Startup failed; the mod is disabled for this session.", ex);
                // Dropping a partially constructed service keeps the update callbacks from
                // touching it.
                _service = null;
            }
        }

        private static string ResolveUserDataDirectory()
        {
            try
            {
                string dataDir = MelonLoader.Utils.MelonEnvironment.UserDataDirectory;
                if (!string.IsNullOrEmpty(dataDir))
                {
                    return Path.Combine(dataDir, "CinematicCamera");
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn(
                    "MelonEnvironment.UserDataDirectory unavailable: " + ModLog.Describe(ex));
            }

            // Fallback when MelonLoader gives no directory, whether because it returned empty or
            // because it threw.
            try
            {
                return Path.Combine(Application.persistentDataPath, "CinematicCamera");
            }
            catch
            {
                // Null is the final result when both sources fail.
                return null;
            }
        }

        public override void OnUpdate()
        {
            if (_service == null) return;

            try
            {
                _service.Tick();
            }
            catch (Exception ex)
            {
                ModLog.Error("Unhandled error in the per-frame update.", ex);
            }
        }

        public override void OnLateUpdate()
        {
            if (_service == null) return;

            try
            {
                _service.LateTick();
            }
            catch (Exception ex)
            {
                ModLog.Error("Unhandled error in the late update.", ex);
            }
        }

        public override void OnFixedUpdate()
        {
            if (_service == null) return;

            try
            {
                _service.FixedTick();
            }
            catch (Exception ex)
            {
                ModLog.Error("Unhandled error in the fixed update.", ex);
            }
        }

        public override void OnApplicationQuit()
        {
            if (_service == null) return;

            try
            {
                _service.Shutdown();
            }
            catch (Exception ex)
            {
                ModLog.Error("Error during shutdown.", ex);
            }
            finally
            {
                // Cleared even when Shutdown throws, so OnDeinitializeMelon does not shut down a
                // second time.
                _service = null;
            }
        }

        public override void OnDeinitializeMelon()
        {
            if (_service == null) return;

            try
            {
                _service.Shutdown();
            }
            catch (Exception ex)
            {
                ModLog.Error("Error while unloading the mod.", ex);
            }
            finally
            {
                _service = null;
            }
        }
    }
}
