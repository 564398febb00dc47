// Stand-in for Office's application objects (the spreadsheet or document host, its workbooks or
// documents, sheets, ranges, cells, ...), which the program reaches late-bound and which cannot be
// had here. One plain class serves for all of them: whoever builds an object sets its members by
// name (values, invocable members), its indexer and its items; the object computes nothing of its
// own beyond handing back what it was given and keeping what is written to it.
// It answers the ways the program reaches members:
// - C# dynamic and CallSite binders (it is a DynamicObject): member get/set, member calls, and the
//   indexer (obj[1, 2], obj["Sheet1"]), which is a real C# indexer;
// - enumeration (foreach), over its items.
// Members the builder did not set fail as a missing member does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;

namespace OfficeStandIn
{
    public class OfficeObject : DynamicObject, IEnumerable
    {
        private readonly Dictionary<string, object> members = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly List<object> items = new List<object>();
        private readonly Dictionary<object, object> keyedItems = new Dictionary<object, object>();
        private Func<object[], object> indexGetter;

        /// <summary>A plain new OfficeObject().</summary>
        public static OfficeObject Create()
        {
            return new OfficeObject();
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

        /// <summary>Sets what obj[...] reads.</summary>
        public OfficeObject WithIndexer(Func<object[], object> getter)
        {
            this.indexGetter = getter;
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
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            if (!this.members.TryGetValue(binder.Name, out result))
            {
                return false;
            }
            if (result is Func<object[], object> method)
            {
                result = method(new object[0]);
            }
            return true;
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
    }
}
