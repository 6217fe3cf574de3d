// Stands in for the Unity engine's UnityEngine.Resources: assets loaded by path from the folder
// `Resources/` at the project's root (found by walking up from the current directory, then from
// the program's folder; Resources.root sets it).
//
// The asset `<path>` is the file `Resources/<path>.json` (folder names may be in any language).
//
// A data asset (a ScriptableObject such as Airline, Food, TechTreeLevelConfig, ZoneToolConfig,
// TerrainToolConfig, ConstructionMaterial, AttenuationCurve) is a JSON object of its fields:
//     { "$type": "Food", "Name": "Coffee", "Price": 3.5, "tint": { "r": 1, "g": 0.5, "b": 0, "a": 1 } }
// "$type" is optional and names the class (short name, or full name); without it the type asked
// for is used. The asset's name is the file's name unless a "name" field is given.
//
// A prefab is built as an inactive template (not in the scene, not found by Find) that
// Object.Instantiate clones:
//     { "$prefab": true, "name": "Bench", "active": true, "position": { "x": 0, "y": 0, "z": 0 },
//       "tag": "Untagged", "layer": 0,
//       "components": [ { "$type": "Bench", "capacity": 4, "seat": "#Seat" } ],
//       "children": [ { "name": "Seat", "position": { "x": 0.5, "y": 0 }, "components": [] } ] }
// Every key but "$prefab" is optional; "active" (default true) is the clones' activeSelf and
// "position" the local position. Children have the same shape without "$prefab". A component
// entry names its class in "$type"; a component that a [RequireComponent] already added is filled
// in place, and "RectTransform" gives the object a RectTransform.
//
// Field values are filled in with Newtonsoft.Json: public and [SerializeField] fields, and public
// settable properties. Value types are objects of their fields (Vector2 {x,y}, Vector3 {x,y,z},
// Color {r,g,b,a}, AnimationCurve and Keyframe likewise); lists and arrays are JSON arrays. A field
// that holds an engine object (GameObject, a component, a data asset, art) takes a string:
// "#" for the prefab's root, "#Child/Grandchild" for an object inside the same prefab (the field's
// type picks the GameObject, its Transform or one of its components), or an asset path, loaded
// through Resources. It may also be an inline data asset object.
//
// Art (Sprite, Texture2D, Material, AudioClip, Font, Shader, Mesh ...) is not shipped: asked for
// by path, an art type gives a blank placeholder named after the path's last part. A missing
// asset of any other type loads as null, as in the engine.
//
// A sprite sheet (a texture sliced into named sprites) holds the names of its sprites:
//     { "$sheet": [ "Floor01", "Wall_0", "Wall_1" ] }
// LoadAll<Sprite> of its path gives one blank placeholder sprite of each name, in that order, the
// same object that Load<Sprite>("<sheet path>/<name>") gives. A sheet's path is matched ignoring
// case, as the engine does. An entry may give a blank sprite's size (fields as in Sprite.cs):
//     { "name": "Runway", "rect": { "width": 90, "height": 10 }, "pivot": { "x": 0, "y": 0 }, "pixelsPerUnit": 1 }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Resources
    {
        static string rootPath;
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static Dictionary<string, List<Type>> types;

        public static string root
        {
            get {
                if (rootPath == null) rootPath = FindRoot();
                return rootPath;
            }
            set { rootPath = value; cache.Clear(); }
        }

        // The engine makes a data asset even when its class has no parameterless constructor.
        static Object NewAsset(Type t)
        {
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return (Object)Activator.CreateInstance(t, true);
            return (Object)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
        }

        static string FindRoot()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (Directory.Exists(Path.Combine(d.FullName, "Resources"))) return Path.Combine(d.FullName, "Resources");
            return Path.Combine(Directory.GetCurrentDirectory(), "Resources");
        }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type systemTypeInstance)
        {
            path = path.Replace('\\', '/').Trim('/');
            var asset = LoadAsset(path, systemTypeInstance);
            if (asset == null) return IsArt(systemTypeInstance) ? Placeholder(path, systemTypeInstance) : null;
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
            var g = asset as GameObject;
            return (object)g != null && typeof(Component).IsAssignableFrom(systemTypeInstance) ? g.GetComponent(systemTypeInstance) : null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var sheet = typeof(T) == typeof(Sprite) ? LoadSheet(path.Replace('\\', '/').Trim('/')) : null;
            if (sheet != null) return (T[])(object)sheet;
            var found = new List<T>();
            var dir = Path.Combine(root, path.Replace('\\', '/').Trim('/'));
            if (!Directory.Exists(dir)) return found.ToArray();
            var files = Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files) {
                var rel = f.Substring(root.Length).Replace('\\', '/').Trim('/');
                var asset = Load(rel.Substring(0, rel.Length - 5), typeof(T)) as T;
                if (asset != null) found.Add(asset);
            }
            return found.ToArray();
        }

        // Scene objects (inactive ones too), prefab templates and loaded assets.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Array.ConvertAll(FindObjectsOfTypeAll(typeof(T)), o => (T)o); }
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var all = new List<Object>();
            foreach (var g in GameObject.scene) if (!g.destroyed) { all.Add(g); all.AddRange(g.components); }
            foreach (var asset in cache.Values) {
                var g = asset as GameObject;
                if ((object)g == null) { all.Add(asset); continue; }
                foreach (var t in g.GetComponentsInChildren<Transform>(true)) { all.Add(t.go); all.AddRange(t.go.components); }
            }
            return all.FindAll(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
        }

        static bool IsArt(Type t)
        {
            return typeof(Object).IsAssignableFrom(t) && t != typeof(Object) && !t.IsAbstract && Cloner.IsNative(t)
                && !typeof(GameObject).IsAssignableFrom(t) && !typeof(Component).IsAssignableFrom(t) && !typeof(ScriptableObject).IsAssignableFrom(t);
        }

        static Object Placeholder(string path, Type type)
        {
            Object art;
            var key = path + "|" + type.FullName;
            if (cache.TryGetValue(key, out art)) return art;
            art = (Object)Activator.CreateInstance(type, true);
            art.name = path.Substring(path.LastIndexOf('/') + 1);
            return cache[key] = art;
        }

        // The sprites of the sheet `path`, or null if it is no sheet.
        static Sprite[] LoadSheet(string path)
        {
            var found = new[] { root }.AsEnumerable();
            foreach (var part in (path + ".json").Split('/'))
                found = found.Where(Directory.Exists).SelectMany(d => Directory.GetFileSystemEntries(d)).Where(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
            var file = found.Where(File.Exists).OrderBy(e => e, StringComparer.Ordinal).FirstOrDefault();
            if (file == null) return null;
            var names = JObject.Parse(File.ReadAllText(file))["$sheet"] as JArray;
            path = file.Substring(root.Length, file.Length - root.Length - 5).Replace('\\', '/').Trim('/');
            return names == null ? null : names.Select(n => SheetSprite(path, n)).ToArray();
        }

        static Sprite SheetSprite(string path, JToken entry)
        {
            var sized = entry as JObject;
            var sprite = (Sprite)Placeholder(path + "/" + (string)(sized != null ? sized["name"] : entry), typeof(Sprite));
            if (sized != null) Populate(sprite, sized, null);
            return sprite;
        }

        static Object LoadAsset(string path, Type type)
        {
            Object asset;
            if (cache.TryGetValue(path, out asset)) return asset;
            var file = Path.Combine(root, path + ".json");
            if (!File.Exists(file)) return null;
            try {
                var json = JObject.Parse(File.ReadAllText(file));
                var name = path.Substring(path.LastIndexOf('/') + 1);
                if ((bool?)json["$prefab"] == true) return BuildPrefab(path, name, json);
                var t = json["$type"] != null ? FindType((string)json["$type"], typeof(Object)) : type;
                if (t == null || t.IsAbstract || t == typeof(Object) || !typeof(Object).IsAssignableFrom(t) || typeof(GameObject).IsAssignableFrom(t) || typeof(Component).IsAssignableFrom(t)) {
                    Debug.LogError("Resources: '" + path + "' does not name a data asset type.");
                    return null;
                }
                asset = NewAsset(t);
                asset.name = name;
                cache[path] = asset;
                Populate(asset, json, null);
                if (asset is ScriptableObject) { Messages.Call(asset, "Awake"); Messages.Call(asset, "OnEnable"); }
                return asset;
            }
            catch (Exception e) {
                Debug.LogError("Resources: can't load '" + path + "': " + e.Message);
                return null;
            }
        }

        static GameObject BuildPrefab(string path, string name, JObject json)
        {
            GameObject.buildingTemplate++;
            try {
                var entries = new List<KeyValuePair<Component, JObject>>();
                var prefab = BuildNode(json, null, name, entries);
                cache[path] = prefab;
                foreach (var e in entries) Populate(e.Key, e.Value, prefab);
                return prefab;
            }
            finally { GameObject.buildingTemplate--; }
        }

        static GameObject BuildNode(JObject json, Transform parent, string name, List<KeyValuePair<Component, JObject>> entries)
        {
            var g = new GameObject((string)json["name"] ?? name);
            g.transform.SetParent(parent, false);
            if (json["active"] != null) g.SetActive((bool)json["active"]);
            if (json["tag"] != null) g.tag = (string)json["tag"];
            if (json["layer"] != null) g.layer = (int)json["layer"];
            if (json["position"] is JObject p) g.transform.localPosition = p.ToObject<Vector3>(Serializer(null));
            var filled = new List<Component>();
            foreach (JObject cj in (json["components"] as JArray) ?? new JArray()) {
                var t = FindType((string)cj["$type"], typeof(Component));
                if (t == null) { Debug.LogError("Resources: no component type '" + cj["$type"] + "' in prefab " + g.name); continue; }
                var c = g.components.Find(x => x.GetType() == t && !filled.Contains(x)) ?? g.AddComponent(t);
                filled.Add(c);
                entries.Add(new KeyValuePair<Component, JObject>(c, cj));
            }
            foreach (JObject child in (json["children"] as JArray) ?? new JArray())
                BuildNode(child, g.transform, "GameObject", entries);
            return g;
        }

        static void Populate(object target, JObject json, GameObject prefab)
        {
            Serializer(prefab).Populate(json.CreateReader(), target);
        }

        static JsonSerializer Serializer(GameObject prefab)
        {
            var settings = new JsonSerializerSettings {
                ContractResolver = Resolver.instance,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                Error = (s, e) => {
                    if (e.CurrentObject != e.ErrorContext.OriginalObject) return;
                    Debug.LogError("Resources: " + e.ErrorContext.Error.Message);
                    e.ErrorContext.Handled = true;
                }
            };
            settings.Converters.Add(new Reference(prefab));
            return JsonSerializer.Create(settings);
        }

        // A type by short name first, then by full name, across the loaded assemblies.
        internal static Type FindType(string name, Type baseType)
        {
            if (string.IsNullOrEmpty(name)) return null;
            for (int attempt = 0; attempt < 2; attempt++) {
                if (types == null || attempt == 1) {
                    types = new Dictionary<string, List<Type>>();
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                        Type[] all;
                        try { all = asm.GetTypes(); }
                        catch (ReflectionTypeLoadException e) { all = e.Types; }
                        foreach (var t in all) {
                            if (t == null) continue;
                            foreach (var key in new[] { t.Name, t.FullName }) {
                                if (key == null) continue;
                                List<Type> list;
                                if (!types.TryGetValue(key, out list)) types[key] = list = new List<Type>();
                                list.Add(t);
                            }
                        }
                    }
                }
                List<Type> found;
                if (types.TryGetValue(name, out found) || types.TryGetValue(name.Replace('.', '+'), out found)) {
                    var t = found.Find(x => baseType.IsAssignableFrom(x) && x.Assembly == typeof(Object).Assembly) ?? found.Find(x => baseType.IsAssignableFrom(x));
                    if (t != null) return t;
                }
            }
            return null;
        }

        // Fills public and [SerializeField] fields and public settable properties, as the inspector does.
        sealed class Resolver : DefaultContractResolver
        {
            internal static readonly Resolver instance = new Resolver();

            protected override JsonContract CreateContract(Type objectType)
            {
                if (typeof(Object).IsAssignableFrom(objectType)) return CreateObjectContract(objectType);
                return base.CreateContract(objectType);
            }

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                var names = new HashSet<string>();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType) {
                    foreach (var f in t.GetFields(flags))
                        if (!f.IsInitOnly && !f.IsLiteral && !f.Name.Contains("<") && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && names.Add(f.Name))
                            members.Add(f);
                    foreach (var p in t.GetProperties(flags))
                        if (p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && names.Add(p.Name))
                            members.Add(p);
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Ignored = false;
                property.Readable = true;
                property.Writable = true;
                return property;
            }
        }

        // Reads a field that holds an engine object: "#path" inside the prefab, or an asset path.
        sealed class Reference : JsonConverter
        {
            readonly GameObject prefab;
            internal Reference(GameObject prefab) { this.prefab = prefab; }

            public override bool CanConvert(Type objectType) { return typeof(Object).IsAssignableFrom(objectType); }
            public override bool CanWrite { get { return false; } }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                if (reader.TokenType == JsonToken.String) return Resolve((string)reader.Value, objectType);
                var json = JObject.Load(reader);
                var t = json["$type"] != null ? FindType((string)json["$type"], objectType) : objectType;
                if (t == null || t.IsAbstract || typeof(GameObject).IsAssignableFrom(t) || typeof(Component).IsAssignableFrom(t)) return null;
                var asset = NewAsset(t);
                serializer.Populate(json.CreateReader(), asset);
                return asset;
            }

            object Resolve(string value, Type type)
            {
                if (!value.StartsWith("#")) return Load(value, type);
                var t = (object)prefab == null ? null : value.Length == 1 ? prefab.transform : prefab.transform.Find(value.Substring(1));
                if ((object)t == null) { Debug.LogError("Resources: no object '" + value + "' in the prefab."); return null; }
                if (type.IsAssignableFrom(typeof(GameObject))) return t.go;
                return typeof(Component).IsAssignableFrom(type) ? t.go.GetComponent(type) : null;
            }
        }
    }
}
