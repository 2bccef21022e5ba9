// Replacement for MonoMod.RuntimeDetour and its HookGen HookEndpointManager (outside code): a small working detour, handed on to Lib.Harmony.
// Once a hook is on a method, every call of that method runs the newest hook, with an orig delegate that calls the next hook or the method's own body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;

        /// <summary>
        /// Here the hook takes effect only when Apply is called, while MonoMod's Hook applies
        /// itself on construction by default.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply()
        {
            HookChains.Add(from, to);
        }
    }

    internal static class HookChains
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Delegate>> chains = new Dictionary<MethodBase, List<Delegate>>();
        [ThreadStatic]
        private static MethodBase runningOriginal;

        internal static void Add(MethodBase method, Delegate hook)
        {
            if (!chains.TryGetValue(method, out List<Delegate> chain))
            {
                chains[method] = chain = new List<Delegate>();
                harmony.Patch(method, new HarmonyMethod(typeof(HookChains).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(hook);
        }

        internal static void Remove(MethodBase method, Delegate hook)
        {
            if (chains.TryGetValue(method, out List<Delegate> chain))
            {
                chain.Remove(hook);
            }
        }

        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            if (runningOriginal == __originalMethod || chains[__originalMethod].Count == 0)
            {
                runningOriginal = null;
                return true;
            }
            List<Delegate> chain = chains[__originalMethod];
            Call(__originalMethod, chain.ToArray(), chain.Count - 1, __instance, __args);
            return false;
        }

        private static void Call(MethodBase method, Delegate[] chain, int index, object self, object[] args)
        {
            if (index < 0)
            {
                runningOriginal = method;
                method.Invoke(self, args);
                return;
            }
            Type origType = chain[index].GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            Action<object[]> next = values => Call(method, chain, index - 1, values[0], values.Skip(1).ToArray());
            Expression values = Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object))));
            Delegate orig = Expression.Lambda(origType, Expression.Invoke(Expression.Constant(next), values), parameters).Compile();
            // The hook's return value is dropped and the method skipped, so a hooked method with a
            // result returns its default, unlike MonoMod, which returns the hook's result.
            chain[index].DynamicInvoke(new object[] { orig, self }.Concat(args).ToArray());
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            HookChains.Add(method, hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            HookChains.Remove(method, hookDelegate);
        }
    }
}
