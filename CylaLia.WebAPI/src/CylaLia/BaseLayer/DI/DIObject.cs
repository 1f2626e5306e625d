// The project's layer over the ERP's DI API: gives a DI API object the BaseLayer.DI interface of the same name, passing each member through by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;

namespace CylaLia.BaseLayer.DI
{
    /// <summary>
    /// Base class of every generated wrapper. Each generated method packs its arguments and calls
    /// Invoke with a number that indexes members. Invoke forwards the call to Target's method of
    /// the same name and converts enums and wrappers in both directions.
    /// </summary>
    public abstract class DIObject
    {
        /// <summary>
        /// A single run-only dynamic module holds every generated wrapper type for the life of the
        /// process.
        /// </summary>
        private static readonly ModuleBuilder module = AppDomain.CurrentDomain
            .DefineDynamicAssembly(new AssemblyName("CylaLia.BaseLayer.DI.Objects"), AssemblyBuilderAccess.Run).DefineDynamicModule("Objects");
        /// <summary>
        /// Caches the generated class for each interface. Locking on this dictionary also guards
        /// members and targets.
        /// </summary>
        private static readonly Dictionary<Type, Type> types = new Dictionary<Type, Type>();
        /// <summary>
        /// A method's position in this list is the constant baked into its generated IL, so entries
        /// are only ever appended.
        /// </summary>
        private static readonly List<MethodInfo> members = new List<MethodInfo>();
        /// <summary>
        /// Caches the resolved DI API method per member number and runtime target type. A null
        /// result is cached too, so a missing method is looked up only once.
        /// </summary>
        private static readonly Dictionary<(int, Type), MethodInfo> targets = new Dictionary<(int, Type), MethodInfo>();

        /// <summary>The DI API (SAPbobsCOM) object the members go to.</summary>
        public object Target { get; private set; }

        public static T Wrap<T>(object target) => (T)Wrap(target, typeof(T));

        /// <summary>The DI API object as the given BaseLayer.DI interface (or the one named like its class); other values stay as they are.</summary>
        public static object Wrap(object target, Type type = null)
        {
            // Null and already-wrapped values pass through, so wrappers never nest.
            if (target == null || target is DIObject)
                return target;
            // Without an interface, it looks up the type in this namespace named like the object's
            // runtime class, for example Attachments2.
            if (type == null || !type.IsInterface)
                type = typeof(DIObject).Assembly.GetType(typeof(DIObject).Namespace + "." + target.GetType().Name);
            // A name match that is not an interface, such as the Company class or an enum, leaves
            // the object unwrapped.
            if (type == null || !type.IsInterface)
                return target;
            // Each call creates a new wrapper, so two wraps of one object are distinct references
            // that share the same Target.
            var wrapper = (DIObject)Activator.CreateInstance(TypeFor(type));
            wrapper.Target = target;
            return wrapper;
        }

        /// <summary>The DI API's value of the same name as a BaseLayer.DI enum value (of the same number for the layer's other names).</summary>
        public static T ToDI<T>(Enum value) => (T)EnumTo(typeof(T), value);

        /// <summary>
        /// Converts by name when the target enum has that name, otherwise by number. For example,
        /// tYES becomes the DI API's tYES.
        /// </summary>
        private static object EnumTo(Type type, object value) =>
            Enum.IsDefined(type, value.ToString()) ? Enum.Parse(type, value.ToString()) : Enum.ToObject(type, Convert.ToInt64(value));

        /// <summary>
        /// Converts a value going to the DI API: a wrapper becomes its Target, and a layer enum
        /// becomes the parameter's enum type.
        /// </summary>
        private static object In(object value, Type type)
        {
            if (value is DIObject o)
                return o.Target;
            return value is Enum && type.IsEnum && value.GetType() != type ? EnumTo(type, value) : value;
        }

        private static object Out(object value, Type type)
        {
            if (value is Enum && type.IsEnum && value.GetType() != type)
                return EnumTo(type, value);
            // Results declared as an interface, object or dynamic are wrapped, so a dynamic member
            // returns a wrapper when a matching interface exists.
            return type.IsInterface || type == typeof(object) ? Wrap(value, type) : value;
        }

        protected object Invoke(int member, object[] args)
        {
            MethodInfo m, target;
            // The lock is needed because TypeFor may append to members on another thread while
            // this reads it.
            lock (types)
            {
                m = members[member];
                // Only the first public method with the same name and argument count is used,
                // whatever its parameter types.
                if (!targets.TryGetValue((member, Target.GetType()), out target))
                    targets[(member, Target.GetType())] = target = Target.GetType().GetMethods().FirstOrDefault(t => t.Name == m.Name && t.GetParameters().Length == args.Length);
            }
            if (target == null)
            {
                // Any other missing member throws MissingMethodException.
                if (m.Name == nameof(IDisposable.Dispose))
                    return null;
                throw new MissingMethodException(Target.GetType().FullName, m.Name);
            }
            var ps = target.GetParameters();
            try
            {
                // Each argument is converted against the target parameter at its position, and the
                // result against the interface method's return type.
                return Out(target.Invoke(Target, args.Select((a, i) => In(a, ps[i].ParameterType)).ToArray()), m.ReturnType);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the DI API's own exception with its original stack trace. The throw
                // after it is never reached.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>A class implementing the interface whose every method calls Invoke with its own number.</summary>
        private static Type TypeFor(Type iface)
        {
            lock (types)
            {
                if (types.TryGetValue(iface, out var known))
                    return known;
                // The class derives from DIObject and implements the interface. Its name is unique
                // because each interface is built only once.
                var tb = module.DefineType("Objects." + iface.FullName, TypeAttributes.Public | TypeAttributes.Sealed, typeof(DIObject), new[] { iface });
                tb.DefineDefaultConstructor(MethodAttributes.Public);
                var invoke = typeof(DIObject).GetMethod(nameof(Invoke), BindingFlags.NonPublic | BindingFlags.Instance);
                // Inherited interfaces are included, so Attachments2 also gets BusinessObject's
                // Add and IDisposable's Dispose.
                var all = new[] { iface }.Concat(iface.GetInterfaces()).ToList();
                var built = new Dictionary<MethodInfo, MethodBuilder>();
                foreach (var m in all.SelectMany(i => i.GetMethods()))
                {
                    var ps = m.GetParameters().Select(p => p.ParameterType).ToArray();
                    var mb = tb.DefineMethod(m.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot
                        | MethodAttributes.Final | (m.IsSpecialName ? MethodAttributes.SpecialName : 0), m.ReturnType, ps);
                    var il = mb.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    // members.Count is the index this method receives when it is appended below.
                    il.Emit(OpCodes.Ldc_I4, members.Count);
                    il.Emit(OpCodes.Ldc_I4, ps.Length);
                    il.Emit(OpCodes.Newarr, typeof(object));
                    for (int i = 0; i < ps.Length; i++)
                    {
                        il.Emit(OpCodes.Dup);
                        il.Emit(OpCodes.Ldc_I4, i);
                        il.Emit(OpCodes.Ldarg, i + 1);
                        // Value-type arguments such as int or enum are boxed before they are
                        // stored in the object array.
                        if (ps[i].IsValueType)
                            il.Emit(OpCodes.Box, ps[i]);
                        il.Emit(OpCodes.Stelem_Ref);
                    }
                    il.Emit(OpCodes.Call, invoke);
                    // For a non-void method, unboxing a null result into a value-type return
                    // throws NullReferenceException.
                    if (m.ReturnType == typeof(void))
                        il.Emit(OpCodes.Pop);
                    else
                        il.Emit(OpCodes.Unbox_Any, m.ReturnType);
                    il.Emit(OpCodes.Ret);
                    tb.DefineMethodOverride(mb, m);
                    members.Add(m);
                    built[m] = mb;
                }
                // Properties are redeclared and tied to the accessor methods already built, so
                // reflection sees them as properties.
                foreach (var p in all.SelectMany(i => i.GetProperties()))
                {
                    var pb = tb.DefineProperty(p.Name, PropertyAttributes.None, p.PropertyType, null);
                    if (p.GetMethod != null)
                        pb.SetGetMethod(built[p.GetMethod]);
                    if (p.SetMethod != null)
                        pb.SetSetMethod(built[p.SetMethod]);
                }
                // The created type is cached, so later wraps of the same interface reuse it.
                return types[iface] = tb.CreateType();
            }
        }
    }
}
