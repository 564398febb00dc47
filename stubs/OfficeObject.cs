// Stand-in for Office's application objects (the spreadsheet or document host, its workbooks or
// documents, sheets, ranges, cells, ...), which the program reaches late-bound and which cannot be
// had here. One plain class serves for all of them: whoever builds an object sets its members by
// name (values, invocable members), its indexer and its items; the object computes nothing of its
// own beyond handing back what it was given and keeping what is written to it.
// It answers the ways the program reaches members:
// - C# dynamic and CallSite binders (it is a DynamicObject): member get/set, member calls, and the
//   indexer (obj[1, 2], obj["Sheet1"]), which is a real C# indexer;
// - enumeration (foreach), over its items;
// - reflection: Type.InvokeMember(name, GetProperty/SetProperty) for the names given to Create(...),
//   which builds a subclass with a real property per name; the default member ("" with index
//   arguments) is the indexer.
// Members the builder did not set fail as a missing member does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Reflection.Emit;

namespace OfficeStandIn
{
    public class OfficeObject : DynamicObject, IEnumerable
    {
        private static readonly Dictionary<string, Type> reflectedTypes = new Dictionary<string, Type>();
        private static ModuleBuilder module;

        private readonly Dictionary<string, object> members = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly List<object> items = new List<object>();
        private readonly Dictionary<object, object> keyedItems = new Dictionary<object, object>();
        private Func<object[], object> indexGetter;
        private Action<object[], object> indexSetter;

        /// <summary>
        /// An object whose listed members can also be reached by reflection (Type.InvokeMember with
        /// GetProperty/SetProperty); with no names this is a plain new OfficeObject().
        /// </summary>
        public static OfficeObject Create(params string[] reflectedMembers)
        {
            if (reflectedMembers == null || reflectedMembers.Length == 0)
            {
                return new OfficeObject();
            }
            return (OfficeObject)Activator.CreateInstance(GetReflectedType(reflectedMembers));
        }

        /// <summary>Sets a member to a value (a delegate Func&lt;object[], object&gt; makes it invocable).</summary>
        public OfficeObject With(string name, object value)
        {
            this.members[name] = value;
            return this;
        }

        /// <summary>Sets an invocable member: called with the call's arguments (none for a plain read).</summary>
        public OfficeObject WithMethod(string name, Func<object[], object> method)
        {
            this.members[name] = method;
            return this;
        }

        /// <summary>Sets what obj[...] reads and, optionally, what obj[...] = value does.</summary>
        public OfficeObject WithIndexer(Func<object[], object> getter, Action<object[], object> setter = null)
        {
            this.indexGetter = getter;
            this.indexSetter = setter;
            return this;
        }

        /// <summary>Adds items: enumerated in order and reached by 1-based number through the indexer.</summary>
        public OfficeObject WithItems(params object[] values)
        {
            this.items.AddRange(values);
            return this;
        }

        /// <summary>Adds an item that the indexer also reaches by key (e.g. a sheet by its name).</summary>
        public OfficeObject WithItem(object key, object value)
        {
            this.items.Add(value);
            this.keyedItems[key] = value;
            return this;
        }

        /// <summary>The member's current value as set or last written; throws if it was never set.</summary>
        public object GetValue(string name)
        {
            return this.members[name];
        }

        public bool HasMember(string name)
        {
            return this.members.ContainsKey(name);
        }

        /// <summary>
        /// The builder's indexer when set; otherwise a single int is a 1-based item number and any
        /// other single key an item added with WithItem.
        /// </summary>
        public object this[params object[] index]
        {
            get
            {
                if (this.indexGetter != null)
                {
                    return this.indexGetter(index);
                }
                if (index.Length == 1 && index[0] is int number)
                {
                    return this.items[number - 1];
                }
                if (index.Length == 1 && index[0] != null && this.keyedItems.TryGetValue(index[0], out object item))
                {
                    return item;
                }
                throw new ArgumentException("No item for this index.");
            }
            set
            {
                if (this.indexSetter == null)
                {
                    throw new NotSupportedException("The indexer of this object is read-only.");
                }
                this.indexSetter(index, value);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return this.TryRead(binder.Name, out result);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this.members[binder.Name] = value;
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            if (!this.members.TryGetValue(binder.Name, out object value))
            {
                return false;
            }
            if (value is Func<object[], object> method)
            {
                result = method(args);
                return true;
            }
            if (args.Length == 0)
            {
                result = value;
                return true;
            }
            return false;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return this.members.Keys;
        }

        /// <summary>Reads a member as a property read does; used by the reflected properties.</summary>
        protected object ReadMember(string name)
        {
            if (!this.TryRead(name, out object result))
            {
                throw new MissingMemberException(this.GetType().Name, name);
            }
            return result;
        }

        /// <summary>Writes a member as a property write does; used by the reflected properties.</summary>
        protected void WriteMember(string name, object value)
        {
            this.members[name] = value;
        }

        private bool TryRead(string name, out object result)
        {
            if (!this.members.TryGetValue(name, out result))
            {
                return false;
            }
            if (result is Func<object[], object> method)
            {
                result = method(new object[0]);
            }
            return true;
        }

        private static Type GetReflectedType(string[] names)
        {
            string key = string.Join("\n", names);
            lock (reflectedTypes)
            {
                if (reflectedTypes.TryGetValue(key, out Type type))
                {
                    return type;
                }
                if (module == null)
                {
                    AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("OfficeStandIn.Reflected"), AssemblyBuilderAccess.Run);
                    module = assembly.DefineDynamicModule("OfficeStandIn.Reflected");
                }
                TypeBuilder builder = module.DefineType("OfficeStandIn.ReflectedOfficeObject" + reflectedTypes.Count, TypeAttributes.Public | TypeAttributes.Class, typeof(OfficeObject));
                builder.DefineDefaultConstructor(MethodAttributes.Public);
                MethodInfo read = typeof(OfficeObject).GetMethod(nameof(ReadMember), BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo write = typeof(OfficeObject).GetMethod(nameof(WriteMember), BindingFlags.Instance | BindingFlags.NonPublic);
                MethodAttributes accessor = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig;
                foreach (string name in names)
                {
                    PropertyBuilder property = builder.DefineProperty(name, PropertyAttributes.None, typeof(object), Type.EmptyTypes);
                    MethodBuilder getter = builder.DefineMethod("get_" + name, accessor, typeof(object), Type.EmptyTypes);
                    ILGenerator il = getter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldstr, name);
                    il.Emit(OpCodes.Call, read);
                    il.Emit(OpCodes.Ret);
                    property.SetGetMethod(getter);
                    MethodBuilder setter = builder.DefineMethod("set_" + name, accessor, null, new[] { typeof(object) });
                    il = setter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldstr, name);
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Call, write);
                    il.Emit(OpCodes.Ret);
                    property.SetSetMethod(setter);
                }
                type = builder.CreateType();
                reflectedTypes[key] = type;
                return type;
            }
        }
    }
}
