/*
 * Saves and loads the whole game state as indented JSON through Json.NET. Settings builds a fresh
 * configuration on every call, with custom and generic converters, a binder that limits which type
 * names save data may name, and an error handler that logs and carries on. Save pauses the timer,
 * captures and serializes a GameState, writes it and restores the speed; Load deserializes a
 * GameState with pool GUID registration off and makes it current. In the editor, with tracing on,
 * errors are dumped to numbered trace files under log.
 */
using UnityEngine;

using System;
using System.IO;
using System.Linq;
using System.Reflection;

using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

public class GameSerializer {

    // Set to true to write the JSON file for save/load errors
    public static bool FWRITE_TRACE = false;

    public static bool SAFE_MODE = false;

    // Every time there is a save/load error, the trace file will be serialized as
    // log/error_[x].txt, with an autoincremented value for each new error.
    static int error_index = 0;

    /// <summary>
    /// A new writer replaces this on each Settings call, so it holds only the trace of the latest
    /// save or load; Load's catch block logs it and write_trace_file dumps it.
    /// </summary>
    static private MemoryTraceWriter traceWriter;

    /// <summary>
    /// Load replaces this with an empty list before deserializing, so entries left over from an
    /// earlier load are dropped.
    /// </summary>
    public static List<Action> postConfigureHooks = new List<Action>();

    /// <summary>
    /// Holds the JSON text of the latest Save call, the same string written to disk.
    /// </summary>
    public static string m_LastSavedData;
    public static JsonSerializerSettings Settings(){
        JsonSerializerSettings settings = new JsonSerializerSettings();
        settings.TraceWriter = traceWriter = new MemoryTraceWriter();


        settings.Converters.Add(new AirlineConverter());
        settings.Converters.Add(new ColorConverter());
        settings.Converters.Add(new ConstructionMaterialConverter());
        settings.Converters.Add(new DirtyFloorManagerConverter());
        settings.Converters.Add(new GameMoneyConverter());
        settings.Converters.Add(new GameTimerConverter());
        settings.Converters.Add(new PrefabConverter());
        settings.Converters.Add(new QuaternionConverter());
        settings.Converters.Add(new SpawnerConverter());
        settings.Converters.Add(new TutorialConverter());
        settings.Converters.Add(new Vector2Converter());
        settings.Converters.Add(new Vector3Converter());
        settings.Converters.Add(new TaskManagerSurrogate());


        settings.Converters.Add(new FoodConverter());
        settings.Converters.Add(new ConveyorNetworkConverter());

        settings.Converters.Add(new WindSurrogate());


        // These classes are always serialized
        settings.Converters.Add(new GenericConverter<Prefab>());
        settings.Converters.Add(new GenericConverter<TestScript>());
        settings.Converters.Add(new GenericConverter<PlaceableObject>());
        settings.Converters.Add(new GenericConverter<SupplyPile>());
        settings.Converters.Add(new GenericConverter<TrashBag>());
        settings.Converters.Add(new GenericConverter<SmartQueueGeometry>());
        settings.Converters.Add(new GenericConverter<DirtyFloor>());
        settings.Converters.Add(new GenericConverter<TrashContainer>());
        settings.Converters.Add(new GenericConverter<RoadNode>());
        settings.Converters.Add(new GenericConverter<AircraftGate>());
        settings.Converters.Add(new GenericConverter<Runway>());
        settings.Converters.Add(new GenericConverter<RunwayUpgrade>());
        settings.Converters.Add(new GenericConverter<Luggage>());
        settings.Converters.Add(new GenericConverter<StorageShelf>());
        settings.Converters.Add(new GenericConverter<Dumpster>());
        settings.Converters.Add(new GenericConverter<Needs.NeedManager>());
        settings.Converters.Add(new GenericConverter<HangarVehicle>());
        settings.Converters.Add(new GenericConverter<Hangar>());
        settings.Converters.Add(new GenericConverter<NetworkAttachable>());
        settings.Converters.Add(new GenericConverter<LuggageRoutingStation>());
        settings.Converters.Add(new GenericConverter<Phone>());
        settings.Converters.Add(new GenericConverter<Laptop>());

        // For any type that is derived from BaseAgent or SmartObject, add a converter
        // for that type as well.
        foreach (var type in AllSubtypes(typeof(Agent.BaseAgent))){
            // AllSubtypes includes the base type itself, so BaseAgent and SmartObject get their
            // own GenericConverter as well as each subclass.
            settings.Converters.Add(new GenericConverter(type));
        }

        foreach (var type in AllSubtypes(typeof(SmartObject))){
            settings.Converters.Add(new GenericConverter(type));
        }


        // Null members are left out of the output; on load those members keep whatever value the
        // object was constructed with.
        settings.NullValueHandling = NullValueHandling.Ignore;

        // Objects carry a $type name so polymorphic members come back as their concrete class; on
        // load each name passes through SaveTypeBinder before the type is used.
        settings.TypeNameHandling = TypeNameHandling.Objects;
        settings.Binder = new SaveTypeBinder();
        settings.Formatting = Formatting.Indented;
        // Marking the error handled lets Json.NET skip the failing member and continue, so one bad
        // object does not abort the file; a failure at the root yields a null result, which Load
        // checks for.
        settings.Error = (EventHandler<Newtonsoft.Json.Serialization.ErrorEventArgs>) delegate(System.Object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args) {
         Debug.LogError(args.ErrorContext.Error.ToString());
                        write_trace_file();
                args.ErrorContext.Handled = true;
        };
        return settings;
    }

    public static bool Load(string path = null){

        // clear log directory
        error_index = 0;
        // Old traces are removed under the same condition write_trace_file uses to create them;
        // with error_index reset, the first error of this load writes log/error_0.txt.
        if (FWRITE_TRACE && Application.isEditor && Directory.Exists("log"))
            Directory.Delete("log", true);

        if (File.Exists(path)){
            try {

                postConfigureHooks = new List<Action>();
                var settings = Settings();

                var data = File.ReadAllText(path);

                // The catch block also turns registration back on, so an exception during
                // deserialization cannot leave it off.
                ObjectPool.REGISTER_GUID_AT_INSTANTIATE = false;
                var game_state = JsonConvert.DeserializeObject<GameState>(data, settings);
                ObjectPool.REGISTER_GUID_AT_INSTANTIATE = true;

                if (game_state == null){
                    Debug.Log("Encountered some exceptions, aborting.");
                    return false;
                }

                game_state.SetCurrent();

                PlayerPrefs.SetString("recent_save_path", path);
                Debug.Log("GameSerializer::Load <b><color=green>SUCCESS</color></b>" + path);
            } catch (Exception e) {
                Debug.LogError(e.ToString());
                Debug.LogError(traceWriter);
                ObjectPool.REGISTER_GUID_AT_INSTANTIATE = true; // in the event that setting to false throws the error, reset it here as well

                write_trace_file();
                return false;
            }
        } else {
            Debug.Log("File not found: " + path);
            return false;
        }
            


        return true;
    }

    private static void write_trace_file(){
        if (FWRITE_TRACE && Application.isEditor){
            // add all logs
            Directory.CreateDirectory("log");
            File.WriteAllText("log/error_" + (error_index++) + ".txt", "" + traceWriter);
        }
    }

    public static bool Save(string path = null, bool setAsRecentSave=true){

        // freeze game
        int old_speed = GameTimer.instance.speed;
        // Speed stays 0 while the state is captured and serialized, then the earlier value is
        // restored.
        GameTimer.instance.SetSpeed(0,0);

        // serialize json
        var settings = Settings();
        var state = GameState.Capture();
        m_LastSavedData = JsonConvert.SerializeObject(state, settings);

        // write json
        File.WriteAllText(path, m_LastSavedData);

        // set as default
        if (setAsRecentSave){
            // With setAsRecentSave false the file is written without changing the recent_save_path
            // preference.
            PlayerPrefs.SetString("recent_save_path", path);
        }

        // un pause
        GameTimer.instance.SetSpeed(old_speed, old_speed);
        Debug.Log("GameSerializer::Save " + path);

        return true;
    }


    // Only game types, Unity types, generic collections, object and simple values may be named in save data
    private class SaveTypeBinder : DefaultSerializationBinder {
        /// <summary>
        /// Resolves the name through the default binder first, then throws for any type outside the
        /// allowed set; the settings' error handler reports that and marks it handled.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName){
            var type = base.BindToType(assemblyName, typeName);
            if (!IsAllowed(type))
                throw new JsonSerializationException("Type not allowed in save data: " + typeName);
            return type;
        }

        /// <summary>
        /// Arrays are checked by element type, generics by every type argument and their open
        /// definition: List&lt;Prefab&gt; passes since Prefab is in this assembly and List&lt;&gt;
        /// is in System.Collections.Generic; Nullable&lt;int&gt; passes since int is primitive and
        /// Nullable&lt;&gt; is a System value type; a System.IO reference type fails.
        /// </summary>
        private static bool IsAllowed(Type t){
            if (t.IsArray) return IsAllowed(t.GetElementType());
            if (t.IsGenericType){
                if (!t.GetGenericArguments().All(IsAllowed)) return false;
                t = t.GetGenericTypeDefinition();
            }
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(object) || t.IsValueType && t.Namespace == "System") return true;
            if (t.Assembly == typeof(GameSerializer).Assembly) return true;
            return t.Namespace == "System.Collections.Generic" || t.Namespace == "UnityEngine";
        }
    }

    // this is used by the settings above to ensure all passenger sub-types are serialized
    private static Type[] AllSubtypes(Type t){
        // Only the given type's own assembly is scanned, so subclasses defined in other assemblies
        // get no converter.
        return t.Assembly.GetTypes()
            .Where(x => t.IsAssignableFrom(x))
            .ToArray();
    }
}
