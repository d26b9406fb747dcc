/*
 * Expands prefixed names such as "ex:temp" into full namespace strings for entities and
 * properties. NamespaceManager keeps one static prefix-to-namespace table; GetScope copies it into
 * a new NamespaceManagerScope tagged with an id, so prefixes added to a scope never touch the
 * static table. A scope first reads an object's space-separated prefix declarations into its own
 * copy, then rewrites each Meta property and TypeOf entry through ExpandPrefix, so declarations
 * must be read before any name is expanded.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using IoT;
using MongoDB.Bson;
using MongoDB.Driver;

#endregion

namespace StorageManagerMongoDb
{
    public class NamespaceManager
    {
        /// <summary>
        /// Static and read by every later GetScope call; a scope sees only the entries present when
        /// it was copied.
        /// </summary>
        public static Dictionary<string, string> PrefixNamespaceMapping;

        static NamespaceManager()
        {
            PrefixNamespaceMapping = new Dictionary<string, string>();
        }


        public static NamespaceManagerScope GetScope(string p)
        {
            return new NamespaceManagerScope { ScopeId = p, PrefixNamespaceMapping = new Dictionary<string, string>(PrefixNamespaceMapping) };
        }

    }

    public class NamespaceManagerScope
    {
        public Dictionary<string, string> PrefixNamespaceMapping = new Dictionary<string, string>();

        public string ScopeId;

        /// <summary>
        /// Adds or overwrites, so a prefix declared twice maps to its last namespace; the query
        /// scans the keys and has the same effect as a key lookup.
        /// </summary>
        public void AddPrefix(string prefix, string ns)
        {
            if (!(from n in this.PrefixNamespaceMapping.Keys where n.Equals(prefix) select n).Contains(prefix))
            {
                this.PrefixNamespaceMapping.Add(prefix, ns);
            }
            else
            {
                this.PrefixNamespaceMapping[prefix] = ns;
            }
        }

        internal void ProcessPrefix(string p)
        {
            // Expects space-separated "prefix:namespace" pairs, split at the first colon only, so a
            // namespace URI keeps its own colons; a pair without a colon makes split[1] throw.
            string[] arrays = p.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in arrays)
            {
                string[] split = pair.Split(new[] { ':' }, 2, System.StringSplitOptions.RemoveEmptyEntries);
                this.AddPrefix(split[0], split[1]);
            }
        }

        internal void ProcessNamespaces(XmlSerializerNamespaces xmlSerializerNamespaces)
        {
            throw new NotImplementedException();
        }

        internal void DecodeEntity(IotEntity state)
        {
            this.ProcessPrefix(state.prefix);
            this.ProcessNamespaces(state._xsns);

            foreach (Meta m in state.Metas)
            {
                string property = m.property;
                // Meta properties get their expanded names; an unknown prefix throws here.
                m.property = ExpandPrefix(property);
            }

            if (state.TypeOf != null)
            {
                var items = new List<string>();

                foreach (string p in state.TypeOf)
                {
                    items.Add(this.ExpandPrefix(p));
                }

                state.TypeOf = (items);
            }
        }

        /// <summary>
        /// Runs the same steps as DecodeEntity for a property, without the namespace step; Meta
        /// must not be null, while a null TypeOf is left alone.
        /// </summary>
        internal void DecodeProperty(IotProperty property)
        {
            this.ProcessPrefix(property.prefix);

            foreach (Meta m in property.Meta)
            {
                string orgProperty = m.property;
                m.property = ExpandPrefix(orgProperty);
            }
            if (property.TypeOf != null)
            {
                var items = new List<string>();

                foreach (string p in property.TypeOf)
                {
                    items.Add(this.ExpandPrefix(p));
                }

                property.TypeOf = (items);
            }
        }

        /// <summary>
        /// Splits at every colon but only checks for at least two non-empty parts, then keeps
        /// everything after the first colon; with "ex" mapped to "ns/", "ex:a:b" becomes "ns/a:b",
        /// while "ex:" or "plain" come back unchanged.
        /// </summary>
        private string ExpandPrefix(string orgProperty)
        {
            string[] split = orgProperty.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length > 1)
            {
                string ns = this.FindNamespace(split[0]);

                return (ns + orgProperty.Substring(orgProperty.IndexOf(':') + 1));
            }

            return (orgProperty);
        }

        /// <summary>
        /// Uses the plain indexer, so an undeclared prefix raises KeyNotFoundException instead of
        /// leaving the name as it is.
        /// </summary>
        private string FindNamespace(string p)
        {
            return (this.PrefixNamespaceMapping[p]);
        }
    }
}
