// Stand-in for tolua's LuaInterface (no registry serves it): the members the project calls, handing on to
// KeraLua (real Lua 5.4). .NET cannot carry lua_error's longjmp across managed frames, so a C# function never
// raises a Lua error itself: luaL_throw hands the message back with a mark, and a Lua wrapper raises it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using KeraLua;

namespace LuaInterface
{
    public delegate int LuaCSFunction(IntPtr L);

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }

    public class LuaState
    {
        const string Wrapper = "local f, mark = ... return function(...) local r = table.pack(f(...)) "
            + "if r[1] == mark then error(r[2], 2) end return table.unpack(r, 1, r.n) end";
        static readonly List<LuaFunction> alive = new List<LuaFunction>();
        readonly Lua lua = new Lua();

        public LuaState()
        {
            lua.NewTable();
            lua.SetField((int)LuaRegistry.Index, LuaDLL.ErrorMark);
        }

        /// <summary>Opens the class table at the type's full name, which is also its objects' metatable.</summary>
        public void BeginClass(Type t, Type baseType, string name = null)
        {
            // baseType and name are unused here; tolua links the class to its base type's table.
            lua.PushGlobalTable();
            foreach (string part in t.FullName.Replace('+', '.').Split('.'))
            {
                lua.GetSubTable(-1, part);
                lua.Remove(-2);
            }
            lua.PushCopy(-1);
            lua.SetField(-2, "__index");
            lua.PushCopy(-1);
            lua.SetField((int)LuaRegistry.Index, t.FullName);
        }

        public void RegFunction(string name, LuaCSFunction func)
        {
            LuaFunction f = new LuaFunction(func);
            alive.Add(f);
            lua.LoadString(Wrapper);
            lua.PushCFunction(f);
            lua.GetField(LuaRegistry.Index, LuaDLL.ErrorMark);
            lua.Call(2, 1);
            lua.SetField(-2, name);
        }

        public void EndClass() { lua.Pop(1); }

        public void DoString(string chunk)
        {
            if (lua.DoString(chunk))
            {
                string message = lua.ToString(-1);
                lua.Pop(1);
                throw new Exception(message);
            }
        }
    }

    public static class ToLua
    {
        static readonly List<object> objects = new List<object>();

        public static void PushObject(IntPtr L, object obj)
        {
            Lua lua = Lua.FromIntPtr(L);
            // A new slot on every push, never freed; tolua reuses one userdata per live object.
            objects.Add(obj);
            Marshal.WriteInt32(lua.NewUserData(sizeof(int)), objects.Count - 1);
            lua.SetMetaTable(obj.GetType().FullName);
        }

        public static int op_ToString(IntPtr L)
        {
            Lua lua = Lua.FromIntPtr(L);
            lua.PushString(objects[Marshal.ReadInt32(lua.ToUserData(1))].ToString());
            return 1;
        }
    }

    public static class LuaDLL
    {
        internal const string ErrorMark = "tolua_error";

        public static int lua_gettop(IntPtr L) { return Lua.FromIntPtr(L).GetTop(); }

        public static int luaL_throw(IntPtr L, string message)
        {
            Lua lua = Lua.FromIntPtr(L);
            lua.GetField(LuaRegistry.Index, ErrorMark);
            lua.PushString(message);
            return 2;
        }

        public static int toluaL_exception(IntPtr L, Exception e) { return luaL_throw(L, e.Message); }
    }
}
