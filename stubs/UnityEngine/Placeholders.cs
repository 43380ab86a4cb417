// Stand-in for the engine's asset files: the blank placeholder files in the Resources folder beside
// the program, each opened as a blank object of the type its extension names.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.StandIn
{
    internal static class Placeholders
    {
        // The type each extension holds, and how a blank one is made from its file: the path under
        // Resources (without the extension) and the full path.
        static readonly Dictionary<string, (Type Type, Func<string, string, Object> Make)> Kinds = new Dictionary<string, (Type, Func<string, string, Object>)>
        {
            [".prefab"] = (typeof(GameObject), (path, _) => Model(path)),
            [".mat"] = (typeof(Material), (path, _) => new Material((Shader)null) { name = Path.GetFileName(path) }),
            [".controller"] = (typeof(RuntimeAnimatorController), (path, _) => new RuntimeAnimatorController { name = Path.GetFileName(path) }),
            [".terrainlayer"] = (typeof(TerrainLayer), (path, _) => new TerrainLayer { name = Path.GetFileName(path) }),
            [".wav"] = (typeof(AudioClip), (path, _) => new AudioClip { name = Path.GetFileName(path) }),
            [".txt"] = (typeof(TextAsset), (path, file) => new TextAsset { name = Path.GetFileName(path), text = File.ReadAllText(file) }),
        };

        // Each file is opened once, so the same path always gives the same object, as in the engine.
        static readonly Dictionary<string, Object> Opened = new Dictionary<string, Object>();

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        // The T in the file at the path (its name without the extension), or null.
        internal static T Load<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            foreach (var file in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
                if (Open<T>(file) is T t) return t;
            return null;
        }

        // Every T in the folder at the path and the folders under it, in name order; else the one at the path.
        internal static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir))
                return Load<T>(path) is T one ? new[] { one } : Array.Empty<T>();
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            var list = new List<T>();
            foreach (var file in files)
                if (Open<T>(file) is T t) list.Add(t);
            return list.ToArray();
        }

        // The file's object when its extension holds a T, else null.
        static Object Open<T>(string file)
        {
            if (!Kinds.TryGetValue(Path.GetExtension(file), out var kind) || !typeof(T).IsAssignableFrom(kind.Type)) return null;
            if (Opened.TryGetValue(file, out var o)) return o;
            var path = Path.ChangeExtension(Path.GetRelativePath(Root, file), null).Replace('\\', '/');
            return Opened[file] = kind.Make(path, file);
        }

        // A model: an empty mesh with a renderer and a blank material. A body (under Survivors or
        // Animals, or a zombie's art) is skinned and has an animator with a humanoid rig and a controller.
        static GameObject Model(string path)
        {
            var name = Path.GetFileName(path);
            var go = new GameObject(name);
            // An asset is not in the scene; only its copies are.
            GameObject.All.Remove(go);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            var material = new Material((Shader)null) { name = name };
            if (!path.StartsWith("Survivors/") && !path.StartsWith("Animals/") && !name.StartsWith("Zombie_"))
            {
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
                return go;
            }
            go.AddComponent<SkinnedMeshRenderer>().sharedMaterial = material;
            var animator = go.AddComponent<Animator>();
            animator.avatar = new Avatar { name = name, isHuman = true };
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = name };
            return go;
        }
    }
}
