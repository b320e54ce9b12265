/*
 * Attaches each registered tool object to the local player's character whenever it spawns. The
 * first Register call hooks scene loading. On each scene load, the PlayerManager's spawn event
 * gets one subscription per manager. On each spawn, the character is stored in LocalCharacter and
 * every registration is attached to it. Failures are caught at each stage, and only the first one
 * in the session is logged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SandSailorStudio;
using SSSGame;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace AskaShared.Game
{
    /// <summary>
    /// Attaches registered tool objects, with their components, to the local player's character
    /// each time it spawns in a world.
    /// </summary>
    public static class LocalPlayerTool
    {
        private const string WorldScene = "StreamingWorld";
        /// <summary>
        /// One flag is shared by all registrations, so after the first logged failure, later
        /// failures from any registration are silent.
        /// </summary>
        private static bool _failureLogged;

        public static Character LocalCharacter { get; private set; }

        public static void Register(ManualLogSource log, string objectName, Vector3 localPosition, params Type[] components)
        {
            if (log is null) throw new ArgumentNullException(nameof(log));
            if (string.IsNullOrEmpty(objectName))
                throw new ArgumentException("objectName is required and must be unique to this mod.", nameof(objectName));

            // Only the first registration hooks scene loading, so the handler runs once per scene
            // however many tools are registered. The delegate is converted for the IL2CPP event.
            if (Registrations.Count == 0)
                SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(
                    new Action<Scene, LoadSceneMode>(OnSceneLoaded));

            Registrations.Add(new Registration
            {
                Log = log,
                ObjectName = objectName,
                LocalPosition = localPosition,
                Components = components ?? Array.Empty<Type>(),
            });
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // A missing PlayerManager is reported as an error only in the world scene; in any
                // other scene the handler just returns.
                if (!GameManagers.TryGet<PlayerManager>(out PlayerManager manager) || manager == null)
                {
                    if (scene.name == WorldScene)
                        Registrations[0].Log.LogError($"No PlayerManager when the world scene '{WorldScene}' loaded; the player tools {ObjectNames()} will not attach in this world.");
                    return;
                }
                // Keyed by instance ID, so a manager seen on several scene loads gets one listener
                // rather than one per load.
                if (!SubscribedManagers.Add(manager.GetInstanceID())) return;

                manager.OnPlayerSpawned.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(
                    new Action(() => OnPlayerSpawned(manager))));
            }
            catch (Exception ex)
            {
                LogFailureOnce(Registrations[0].Log, "subscribing to the player spawn event threw - the player tools " + ObjectNames() + " may not attach", ex);
            }
        }

        private static void OnPlayerSpawned(PlayerManager manager)
        {
            Character character;
            try
            {
                // Throwing here sends a missing character into the same once-per-session error as
                // any other failure to read it.
                character = manager.LocalPlayer?.playerCharacter;
                if (character == null)
                    throw new InvalidOperationException("PlayerManager.OnPlayerSpawned fired with no local player character.");
                LocalCharacter = character;
            }
            catch (Exception ex)
            {
                LogFailureOnce(Registrations[0].Log, "reading the local character threw - the player tools " + ObjectNames() + " did not attach", ex);
                return;
            }

            // Each registration attaches under its own try, so one failing tool doesn't stop the
            // rest.
            foreach (Registration registration in Registrations)
            {
                try
                {
                    Attach(character, registration);
                }
                catch (Exception ex)
                {
                    LogFailureOnce(registration.Log, registration.ObjectName + ": attaching to the local player threw - it will do nothing in this world", ex);
                }
            }
        }

        private static void Attach(Character character, Registration registration)
        {
            Transform parent = character.gameObject.transform;
            // An existing child with this name means the tool is already attached, so repeated
            // spawn events don't duplicate it. This is why object names must be unique per mod.
            if (parent.Find(registration.ObjectName) != null) return;

            GameObject tool = new GameObject(registration.ObjectName);
            // Passing false keeps the new object's local transform, so LocalPosition is relative
            // to the character.
            tool.transform.SetParent(parent, false);
            tool.transform.localPosition = registration.LocalPosition;
            foreach (Type component in registration.Components)
                tool.AddComponent(Il2CppType.From(component));

            registration.Log.LogInfo($"{registration.ObjectName} attached to local player '{character.gameObject.name}'.");
        }

        private static void LogFailureOnce(ManualLogSource log, string message, Exception ex)
        {
            if (_failureLogged) return;
            _failureLogged = true;
            log.LogError($"{message}; reported once per session: {ex}");
        }

        private static string ObjectNames()
        {
            string[] names = new string[Registrations.Count];
            for (int i = 0; i < names.Length; i++)
                names[i] = "'" + Registrations[i].ObjectName + "'";
            return string.Join(", ", names);
        }

        private static readonly List<Registration> Registrations = new();
        private static readonly HashSet<int> SubscribedManagers = new();

        private sealed class Registration
        {
            public ManualLogSource Log;
            public string ObjectName;
            public Vector3 LocalPosition;
            public Type[] Components;
        }
    }
}
