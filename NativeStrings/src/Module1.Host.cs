/*
 * Hosts .NET plug-ins behind a native command dispatcher. StartHost builds the shared plug-in map
 * and the delivery mutex, LoadPlugins records each marked type's commands, parameter flags and
 * error texts in native maps, and AttachProxy names the projector window that replies go to.
 * DispatchCommand splits an FSCommand text, and PrepareCall resolves the plug-in, the command, the
 * arguments and the instance chosen by the moniker argument. RunCall then invokes the method
 * inline or on a new thread through RunThread. Reply turns the outputs and the condition code into
 * one text and passes it to SendData under DeliveryMutex. StartHost must run before any load or
 * dispatch, because Plugins is null until then.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using NativeStrings;

internal partial class Module1
{
    // Condition codes of the host's own; a plug-in's are its ErrorDefinition numbers.
    internal const int UnknownCommand = -1;
    /// <summary>
    /// Reply never looks up a negative code in a plug-in's error texts, so these three always get
    /// the host's own wording, even if a plug-in defines the same number.
    /// </summary>
    internal const int BadArgument = -2;
    internal const int TooManyInstances = -3;

    // Lower-case plug-in name to its Plugin; made by the first start.
    internal static unsafe StringMap* Plugins;

    // The attached projector, and the mutex that guards delivery to it.
    internal static unsafe CProxy* Proxy;
    /// <summary>
    /// AttachProxy holds this mutex while it swaps Proxy, and Reply holds it for the whole
    /// delivery. Because of that, a reply that has already read Proxy finishes before AttachProxy
    /// destroys that proxy.
    /// </summary>
    internal static unsafe void* DeliveryMutex;

    /// <summary>
    /// The language-support value is held by a GC handle only for the duration of
    /// StartNativeModule, and the finally frees that handle even if the start throws.
    /// </summary>
    internal static unsafe void StartHost()
    {
        b.LanguageSupport support;
        CreateGCHandleRef(&support);
        try
        {
            StartNativeModule(&support);
        }
        finally
        {
            FreeGCHandleRef(&support);
        }
        // Only the first start builds the map and the mutex, so later starts keep the plug-ins
        // that are already loaded and the same mutex.
        if (Plugins == null)
        {
            Plugins = InitStringMap((StringMap*)malloc(24U), 10);
            DeliveryMutex = CreateMutexW(null, 0, null);
        }
    }

    /// <summary>
    /// The new proxy is built completely before it is published, with the GUID string at +0, the
    /// window at +4 and an empty pending list at +8; Reply and DestructProxy read these offsets.
    /// </summary>
    internal static unsafe void AttachProxy(string strGUID, HWND__* hWnd)
    {
        CProxy* proxy = (CProxy*)@new(20U);
        InitEmptyString((StringBuffer*)proxy);
        SetString((CStringHandle*)proxy, strGUID);
        *((int*)proxy + 1) = (int)hWnd;
        InitList((ListBase*)((byte*)proxy + 8));
        dh.CWait wait;
        AcquireMutexWaitDh(&wait, DeliveryMutex);
        CProxy* old = Proxy;
        Proxy = proxy;
        ReleaseMutexWaitDh(&wait);
        // The old proxy is destroyed after the mutex is released. Texts still queued in its list
        // are not carried over, because the new proxy's list starts empty.
        if (old != null)
        {
            DestroyProxyBase(old, 1U);
        }
    }

    /// <summary>
    /// A fixed C# string gives a null-terminated character pointer, so AssignWideString can read
    /// the whole value in place.
    /// </summary>
    internal static unsafe void SetString(CStringHandle* h, string strValue)
    {
        fixed (char* chars = strValue)
        {
            AssignWideString(h, chars);
        }
    }

    /// <summary>
    /// The buffer is made unique before _wcslwr_s lowers it in place, and the size passed counts
    /// the terminator; for example, "Add" gives 4.
    /// </summary>
    internal static unsafe void LowerString(CStringHandle* h)
    {
        _wcslwr_s(EnsureUniqueString((StringBuffer*)h), (uint)GetWideStringLength(*(char**)h) + 1U);
    }

    /// <summary>
    /// Plugin layout: +0 the CommandMap of its commands (lower-case names), +24 the IntBlockMap of its
    /// error texts, +48 the RootObjectMap of its instances ("" names the default one), +72 the handle of
    /// its Type, +76 its instance limit (0 for none).
    /// </summary>
    internal static unsafe void LoadPlugins(Assembly assembly)
    {
        // Only exported types that carry PluginVersion directly become plug-ins; the false
        // argument means a subclass needs its own attribute.
        foreach (Type type in assembly.GetExportedTypes())
        {
            if (type.IsDefined(typeof(PluginVersion), false))
            {
                LoadPlugin(type);
            }
        }
    }

    /// <summary>
    /// Loading a type name a second time reuses its Plugin. It retargets the Type handle and
    /// overwrites commands and error texts that have the same keys, while keys that no longer
    /// appear stay in the maps, as do the existing instances.
    /// </summary>
    internal static unsafe void LoadPlugin(Type type)
    {
        // The key is lower-cased, so PrepareCall finds "Counter" and "counter" alike.
        CStringHandle key;
        InitEmptyString((StringBuffer*)&key);
        SetString(&key, type.Name);
        LowerString(&key);
        CStringHandle** slot = FindStringMapValue(Plugins, &key);
        Plugin* plugin = slot != null ? (Plugin*)*slot : null;
        if (plugin == null)
        {
            // The layout of the new block is described in the summary above; each map starts empty
            // and the Type handle starts unset.
            plugin = (Plugin*)malloc(128U);
            InitCommandMap((CommandMap*)plugin, 10);
            InitIntBlockMap((IntBlockMap*)((byte*)plugin + 24), 10);
            InitRootObjectMap((RootObjectMap*)((byte*)plugin + 48), 10);
            AllocObjectHandle((ObjectHandle*)((byte*)plugin + 72));
            SetStringMapValue(Plugins, &key, (CStringHandle*)plugin);
        }
        // This runs on every load, so instances created after a reload are of the newly loaded
        // Type.
        SetObjectTarget((ObjectHandle*)((byte*)plugin + 72), type);
        // Without MaxInstances the limit is 0, which PrepareCall reads as no limit at all.
        MaxInstances limit = (MaxInstances)Attribute.GetCustomAttribute(type, typeof(MaxInstances));
        *(int*)((byte*)plugin + 76) = limit != null ? limit.Limit : 0;

        CStringHandle text;
        InitEmptyString((StringBuffer*)&text);
        // Each description is stored under its ErrorNumber, and two definitions with the same
        // number leave a single text.
        foreach (ErrorDefinition error in type.GetCustomAttributes(typeof(ErrorDefinition), false))
        {
            SetString(&text, error.Description);
            SetIntBlockMapValue((IntBlockMap*)((byte*)plugin + 24), error.ErrorNumber, &text);
        }

        // One scratch command and one scratch parameter are reused for every method. The manifest
        // array and the command map store copies, so each scratch value is destructed right after
        // it is stored.
        byte* command = stackalloc byte[48];
        byte* parameter = stackalloc byte[24];
        // Public static and instance methods declared on this type alone become commands.
        // Overloads share one lower-cased key, so only one of them stays in the map.
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
        {
            InitManifestCommands((Plugin.ManifestDataCommands*)command);
            SetString((CStringHandle*)command, method.Name);
            AsyncOnly async = (AsyncOnly)Attribute.GetCustomAttribute(method, typeof(AsyncOnly));
            // Byte 12 is the async flag; PrepareCall copies it to +40 of the call, and
            // DispatchCommand reads it there to choose a thread.
            command[12] = (byte)(async != null && async.Async ? 1 : 0);
            SetMethodInfo((MethodInfoHandle*)(command + 32), method);
            foreach (ParameterInfo info in method.GetParameters())
            {
                Optional optional = (Optional)Attribute.GetCustomAttribute(info, typeof(Optional));
                Moniker moniker = (Moniker)Attribute.GetCustomAttribute(info, typeof(Moniker));
                // Parameter layout: +0 name, +4 default text, +8 optional, +9 moniker, +10 output.
                // A parameter without Optional gets an empty default and is required.
                InitEmptyString((StringBuffer*)parameter);
                InitEmptyString((StringBuffer*)(parameter + 4));
                SetString((CStringHandle*)parameter, info.Name);
                SetString((CStringHandle*)(parameter + 4), optional != null ? optional.DefaultValue : "");
                parameter[8] = (byte)(optional != null ? 1 : 0);
                parameter[9] = (byte)(moniker != null && moniker.IsMoniker ? 1 : 0);
                // An IOutParameter parameter is never filled from the command text; PrepareCall
                // gives it an OutParam instead.
                parameter[10] = (byte)(typeof(NetPlugin.IOutParameter).IsAssignableFrom(info.ParameterType) ? 1 : 0);
                AddManifestEntry((ManifestArray*)(command + 36), (Plugin.ManifestDataParameters*)parameter);
                DestructManifestParameters((Plugin.ManifestDataParameters*)parameter);
            }
            // The key is reused for the command name, which is lower-cased just like the plug-in
            // name.
            SetString(&key, method.Name);
            LowerString(&key);
            SetCommandMapValue((CommandMap*)plugin, &key, (Plugin.ManifestDataCommands*)command);
            DestructManifestCommands((Plugin.ManifestDataCommands*)command);
        }

        // Every plug-in gets a default instance under the empty name at load, and it counts toward
        // the limit: with MaxInstances(2), the default plus one named instance fill it.
        SetString(&text, "");
        if (FindRootObjectMapValue((RootObjectMap*)((byte*)plugin + 48), &text) == null)
        {
            AddInstance(plugin, &text);
        }
        ReleaseString((StringBuffer*)&text);
        ReleaseString((StringBuffer*)&key);
    }

    /// <summary>
    /// Activator.CreateInstance needs a public parameterless constructor. The map keeps its own
    /// root, so the local one is freed and the map's entry is returned.
    /// </summary>
    internal static unsafe Plugin.RootObject* AddInstance(Plugin* plugin, CStringHandle* name)
    {
        RootObjectMap* instances = (RootObjectMap*)((byte*)plugin + 48);
        Plugin.RootObject instance;
        AllocRootObjectRef(&instance);
        SetObjectTarget((ObjectHandle*)&instance, Activator.CreateInstance((Type)GetObjectTarget((ObjectHandle*)((byte*)plugin + 72))));
        SetRootObjectMapValue(instances, name, &instance);
        FreeRootObjectRef(&instance);
        return FindRootObjectMapValue(instances, name);
    }

    /// <summary>
    /// Runs an FSCommand: "Plugin.Command[,argument,...]". The reply goes to the window hWndReply and
    /// what it does not take to the CDataList pDataList, each 0 for the attached projector's. Returns
    /// the call's condition code, 0 for a call that runs on its own thread.
    /// </summary>
    internal static unsafe int DispatchCommand(char* bsFSCommand, int hWndReply, int pDataList)
    {
        // The block is zeroed, so every handle slot starts empty and +32 (the Plugin) stays 0
        // until PrepareCall finds one. The condition-code pointer at +0 is aimed at +36, so
        // RunCall's write lands where this method and Reply read it.
        NCIParameters* call = (NCIParameters*)calloc(1U, 68U);
        SetConditionCodePointer(call, (int*)((byte*)call + 36));
        AllocMethodHandle((MethodInfoHandle*)((byte*)call + 4));
        AllocObjectHandle((ObjectHandle*)((byte*)call + 8));
        InitOutParamArray((OutParamArray*)((byte*)call + 12));
        *((int*)call + 6) = hWndReply;
        *((int*)call + 7) = pDataList;
        AllocObjectArrayHandle((ObjectArrayHandle*)((byte*)call + 64));
        // The text is split on every comma, so no argument can contain one; fields[0] holds
        // "Plugin.Command".
        int code = PrepareCall(call, new string(bsFSCommand).Split(','));
        // A refusal still sends a reply, so the projector sees the error line while the caller
        // gets the same code.
        if (code != 0)
        {
            *((int*)call + 9) = code;
            Reply(call);
            DestroyNciParameters(call, 1U);
            return code;
        }
        // A synchronous call runs on this thread and returns the method's own code, for example 7
        // from Counter.Add with 101.
        if (*((byte*)call + 40) == 0)
        {
            RunCall(call);
            code = *((int*)call + 9);
            DestroyNciParameters(call, 1U);
            return code;
        }
        // The NCIThread holds the call at +0 and a handle to its Thread at +4, and it owns the
        // call from here on: DestructNciThread destroys it, so this method no longer touches the
        // call.
        NCIThread* thread = (NCIThread*)@new(8U);
        *(int*)thread = (int)call;
        AllocObjectHandle((ObjectHandle*)((byte*)thread + 4));
        Thread worker = new Thread(RunThread);
        SetObjectTarget((ObjectHandle*)((byte*)thread + 4), worker);
        worker.Start((IntPtr)thread);
        // 0 only says that the call started; its real code reaches the projector later, in the
        // reply.
        return 0;
    }

    /// <summary>
    /// Finds the command and builds its arguments; a condition code of the host's when it refuses.
    /// NCIParameters: +32 the Plugin, +36 the condition code, +40 the async flag.
    /// </summary>
    internal static unsafe int PrepareCall(NCIParameters* call, string[] fields)
    {
        // The name string is reused for the plug-in, the command and then the moniker, and the
        // finally releases it on every return path.
        CStringHandle name;
        InitEmptyString((StringBuffer*)&name);
        try
        {
            // Splitting on '.' must give exactly two parts: "Counter.Add" passes, while "Add" or
            // "A.B.C" gives UnknownCommand. Only the whole field is trimmed, so "Counter . Add"
            // looks up "counter ".
            string[] names = fields[0].Trim().Split('.');
            if (names.Length != 2)
            {
                return UnknownCommand;
            }
            SetString(&name, names[0]);
            LowerString(&name);
            CStringHandle** slot = FindStringMapValue(Plugins, &name);
            if (slot == null)
            {
                return UnknownCommand;
            }
            // The plug-in is stored at +32 as soon as it is found, so that Reply can look up
            // positive codes in its error texts.
            Plugin* plugin = (Plugin*)*slot;
            *((int*)call + 8) = (int)plugin;
            SetString(&name, names[1]);
            LowerString(&name);
            Plugin.ManifestDataCommands* command = FindCommandMapValue((CommandMap*)plugin, &name);
            if (command == null)
            {
                return UnknownCommand;
            }
            *((byte*)call + 40) = *((byte*)command + 12);
            // The async flag is copied first, because the output parameters built below read it.
            AssignMethodInfo((MethodInfoHandle*)((byte*)call + 4), (MethodInfoHandle*)((byte*)command + 32));
            ParameterInfo[] infos = GetMethodInfo((MethodInfoHandle*)((byte*)command + 32)).GetParameters();
            AllocParameterArray(call, infos.Length);
            // From here on, name collects the moniker. If no argument is a moniker it stays empty,
            // which picks the default instance.
            SetString(&name, "");
            // field moves forward only for parameters that are not outputs: for Add(strName,
            // nValue, total), "Counter.Add, a, 5" feeds fields 1 and 2 to the first two, and total
            // is built by the host.
            int field = 1;
            for (int index = 0; index < infos.Length; index++)
            {
                byte* parameter = (byte*)GetManifestEntry((ManifestArray*)((byte*)command + 36), index);
                // Each output gets a fresh OutParam named after its parameter and is kept in the
                // call's list, so Reply can read it after the method has run.
                if (parameter[10] != 0)
                {
                    OutParam output = new OutParam(new string(*(char**)parameter));
                    if (*((byte*)call + 40) != 0)
                    {
                        output.SetAsynchronous();
                    }
                    OutParamHandle handle;
                    AllocOutParamHandle(&handle, output);
                    AddOutParam((OutParamArray*)((byte*)call + 12), &handle);
                    FreeOutParamHandle(&handle);
                    SetParameterValue(call, index, output);
                    continue;
                }
                // The manifest's default text is used unless a field is given. A given field is
                // trimmed and always wins, so a blank field becomes "" rather than the default.
                CStringHandle* argument = (CStringHandle*)(parameter + 4);
                CStringHandle given;
                InitEmptyString((StringBuffer*)&given);
                if (field < fields.Length)
                {
                    SetString(&given, fields[field]);
                    argument = TrimWhitespace(&given);
                }
                else if (parameter[8] == 0)
                {
                    // A missing field for a required parameter is refused. For an optional one the
                    // default is used, and field still moves forward.
                    ReleaseString((StringBuffer*)&given);
                    return BadArgument;
                }
                field++;
                // The moniker's text names the instance; if several parameters are monikers, the
                // last one wins.
                if (parameter[9] != 0)
                {
                    AssignStringCopy(&name, argument);
                }
                // The text is copied out before given is released, because argument may point into
                // given.
                string text = new string(*(char**)argument);
                ReleaseString((StringBuffer*)&given);
                try
                {
                    // With the invariant culture, "1.5" parses as a double on any locale. "five"
                    // for an int, or "3000000000" for an int, becomes BadArgument.
                    SetParameterValue(call, index, Convert.ChangeType(text, infos[index].ParameterType, CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    return BadArgument;
                }
            }
            // The instance is looked up only after all the arguments, because the moniker is known
            // only then. The limit is checked only when a new instance would be created, and the
            // count includes the default one.
            Plugin.RootObject* instance = FindRootObjectMapValue((RootObjectMap*)((byte*)plugin + 48), &name);
            if (instance == null)
            {
                int limit = *(int*)((byte*)plugin + 76);
                if (limit != 0 && GetRootObjectMapCount((RootObjectMap*)((byte*)plugin + 48)) >= limit)
                {
                    return TooManyInstances;
                }
                instance = AddInstance(plugin, &name);
            }
            SetObjectTarget((ObjectHandle*)((byte*)call + 8), GetRootObjectTarget(instance));
            return 0;
        }
        finally
        {
            ReleaseString((StringBuffer*)&name);
        }
    }

    /// <summary>
    /// The call runs on a dedicated Thread inside a COM apartment that this method sets up and
    /// tears down itself, and RunCall sends the reply from this thread.
    /// </summary>
    internal static unsafe void RunThread(object thread)
    {
        NCIComInit apartment;
        InitializeComApartment(&apartment);
        RunCall(*(NCIParameters**)((IntPtr)thread).ToPointer());
        UninitializeComApartment(&apartment);
        DestroyNciThread((NCIThread*)((IntPtr)thread).ToPointer(), 1U);
    }

    /// <summary>
    /// Calls the method; its int return is the condition code, and a void method's is 0.
    /// </summary>
    internal static unsafe void RunCall(NCIParameters* call)
    {
        // The result is written through the condition-code pointer. Any result that is not an int,
        // including a void method's null, counts as 0.
        object result = GetMethodInfo((MethodInfoHandle*)((byte*)call + 4)).Invoke(GetObjectTarget((ObjectHandle*)((byte*)call + 8)), GetParameterArray(call));
        **(int**)call = result is int code ? code : 0;
        Reply(call);
    }

    /// <summary>
    /// Sends one text: a "name=value" line for each output that was set, then "error=N text" for a
    /// non-zero condition code.
    /// </summary>
    internal static unsafe void Reply(NCIParameters* call)
    {
        // Outputs come first, in parameter order and only if they were set: total set to 6 with
        // code 0 gives "total=6\n".
        CStringHandle reply;
        InitEmptyString((StringBuffer*)&reply);
        OutParamArray* outputs = (OutParamArray*)((byte*)call + 12);
        for (int index = 0; index < GetOutParamCount(outputs); index++)
        {
            OutParam output = GetOutParamTarget(GetOutParamEntry(outputs, index));
            if (output.GetValue() != null)
            {
                AppendText(&reply, output.GetName() + "=" + output.GetValue() + "\n");
            }
        }
        int code = **(int**)call;
        if (code != 0)
        {
            AppendText(&reply, "error=" + code.ToString(CultureInfo.InvariantCulture) + " ");
            // Negative codes, and calls refused before a plug-in was found (+32 still 0), get the
            // host wording. A positive code without an ErrorDefinition gets "error=N " followed by
            // an empty text.
            CStringHandle* text = code < 0 || *((int*)call + 8) == 0 ? null :
                FindIntBlockMapValue((IntBlockMap*)(*((int*)call + 8) + 24), code);
            AppendText(&reply, text != null ? new string(*(char**)text) :
                code == UnknownCommand ? "Unknown command" : code == BadArgument ? "Bad argument" :
                code == TooManyInstances ? "Too many instances" : "");
            AppendText(&reply, "\n");
        }
        // Delivery runs under the mutex, so replies from workers and from the caller do not
        // interleave with each other or with AttachProxy. With no proxy attached, the text is
        // dropped.
        dh.CWait wait;
        AcquireMutexWaitDh(&wait, DeliveryMutex);
        try
        {
            if (Proxy != null)
            {
                // A zero window or list falls back to the attached projector's, and the
                // projector's GUID at +0 is passed along with it.
                HWND__* window = *((int*)call + 6) != 0 ? (HWND__*)*((int*)call + 6) : *(HWND__**)((byte*)Proxy + 4);
                CProxy.CDataList* list = *((int*)call + 7) != 0 ? (CProxy.CDataList*)*((int*)call + 7) : (CProxy.CDataList*)((byte*)Proxy + 8);
                SendData(*(char**)Proxy, window, &reply, list);
            }
        }
        finally
        {
            ReleaseMutexWaitDh(&wait);
            ReleaseString((StringBuffer*)&reply);
        }
    }

    internal static unsafe void AppendText(CStringHandle* h, string strText)
    {
        fixed (char* chars = strText)
        {
            AppendWideString(h, chars);
        }
    }

    /// <summary>
    /// Delivers sData to hWnd with WM_COPYDATA, after what the list still holds for that window, when
    /// the window's class name is the projector's GUID; what is not taken stays in the list.
    /// </summary>
    internal static unsafe void DeliverData(char* szGUID, HWND__* hWnd, CStringHandle* sData, CProxy.CDataList* pDataList)
    {
        // If GetClassName fails, or the class name differs from szGUID, nothing is sent and sData
        // is queued.
        char* className = stackalloc char[128];
        bool open = GetClassName(hWnd, className, 128) != 0 && CompareWideStrings(className, szGUID) == 0;
        // Texts queued for this window go first, oldest first, while texts for other windows stay
        // in the list. The first refusal stops the loop and also holds back sData, which is queued
        // behind them.
        ListBase.CListEntry* entry = *(ListBase.CListEntry**)pDataList;
        while (open && entry != null)
        {
            CProxy.CData* data = *(CProxy.CData**)entry;
            // next is read before the entry may be unlinked and freed.
            ListBase.CListEntry* next = *((ListBase.CListEntry**)entry + 1);
            if (*(HWND__**)data == hWnd)
            {
                if (!DeliverText(hWnd, GetProxyDataString(data)))
                {
                    open = false;
                    break;
                }
                RemoveListEntry((ListBase*)pDataList, entry);
                DestroyProxyData(data, 1U);
            }
            entry = next;
        }
        if (open && DeliverText(hWnd, sData))
        {
            return;
        }
        // Unsent text is copied into a new CData (window at +0), which is appended at the tail.
        // The list holds head +0, count +4 and tail +8; each entry holds data +0, next +4 and
        // previous +8.
        CProxy.CData* kept = (CProxy.CData*)@new(8U);
        *(HWND__**)kept = hWnd;
        InitEmptyString((StringBuffer*)GetProxyDataString(kept));
        AssignString(GetProxyDataString(kept), sData);
        ListBase.CListEntry* added = InitListEntry((ListBase.CListEntry*)@new(12U), &kept);
        ListBase* list = (ListBase*)pDataList;
        *((int*)added + 2) = *((int*)list + 2);
        if (*((int*)list + 2) != 0)
        {
            *((int*)*((int*)list + 2) + 1) = (int)added;
        }
        else
        {
            *(int*)list = (int)added;
        }
        *((int*)list + 2) = (int)added;
        *((int*)list + 1) = *((int*)list + 1) + 1;
    }

    /// <summary>
    /// The entry is unlinked, and the head or tail is updated when it was first or last; then the
    /// node is freed but not its data, which DeliverData destroys itself.
    /// </summary>
    internal static unsafe void RemoveListEntry(ListBase* list, ListBase.CListEntry* entry)
    {
        int next = *((int*)entry + 1);
        int previous = *((int*)entry + 2);
        *(previous != 0 ? (int*)previous + 1 : (int*)list) = next;
        *(next != 0 ? (int*)next + 2 : (int*)list + 2) = previous;
        *((int*)list + 1) = *((int*)list + 1) - 1;
        delete(entry);
    }

    /// <summary>
    /// WM_COPYDATA with a COPYDATASTRUCT (+0 dwData, +4 byte count, +8 data) of the characters and
    /// their terminator; true when the window took it.
    /// </summary>
    internal static unsafe bool DeliverText(HWND__* hWnd, CStringHandle* sData)
    {
        // The block points at the string's own characters. SendMessage returns only after the
        // window has handled WM_COPYDATA, so the string stays in place until then; "abc" sends 8
        // bytes.
        int* copyData = stackalloc int[3];
        copyData[0] = 0;
        copyData[1] = (GetWideStringLength(*(char**)sData) + 1) * 2;
        copyData[2] = *(int*)sData;
        return SendMessage(hWnd, WM_COPYDATA, 0U, (int)copyData) != 0;
    }

    internal static unsafe void DestructProxyData(CProxy.CData* h)
    {
        ReleaseString((StringBuffer*)GetProxyDataString(h));
    }

    /// <summary>
    /// Every queued text is destroyed before the list nodes are freed, and the GUID string is
    /// released last.
    /// </summary>
    internal static unsafe void DestructProxy(CProxy* h)
    {
        ListBase* list = (ListBase*)((byte*)h + 8);
        for (int entry = *(int*)list; entry != 0; entry = *((int*)entry + 1))
        {
            DestroyProxyData(*(CProxy.CData**)entry, 1U);
        }
        FreeList(list);
        ReleaseString((StringBuffer*)h);
    }

    /// <summary>
    /// The call this thread owned is destroyed first, then the handle to its Thread.
    /// </summary>
    internal static unsafe void DestructNciThread(NCIThread* h)
    {
        DestroyNciParameters(*(NCIParameters**)h, 1U);
        FreeObjectHandle((ObjectHandle*)((byte*)h + 4));
    }

    internal static unsafe void DestructNciParameters(NCIParameters* h)
    {
        FreeMethodHandle((MethodInfoHandle*)((byte*)h + 4));
        FreeObjectHandle((ObjectHandle*)((byte*)h + 8));
        FreeOutParamArray((OutParamArray*)((byte*)h + 12));
        FreeObjectArrayHandle((ObjectArrayHandle*)((byte*)h + 64));
    }
}
