/*
 * Keeps its own prefix-to-namespace table, filled from space-separated "prefix:namespace"
 * declarations, and renames a local prefix to a global one inside an entity. ReplacePrefixInEntity
 * rewrites the entity's declaration string and then each Meta property that starts with the local
 * prefix, so both name the same prefix after the rename. Lookup and expansion follow the same
 * rules as NamespaceManagerScope.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using IoT;
using MongoDB.Bson;
using MongoDB.Driver;
using System;

#endregion

namespace StorageManagerMongoDb
{
    public class NamespaceManager2
    {
        public Dictionary<string, string> PrefixNamespaceMapping = new Dictionary<string, string>();
        public string ScopeId;

        /// <summary>
        /// A later declaration of the same prefix overwrites the earlier one instead of raising a
        /// duplicate-key error.
        /// </summary>
        public void AddPrefix(string prefix, string ns)
        {
            if (!(from n in PrefixNamespaceMapping.Keys where n.Equals(prefix) select n).Contains(prefix))
            {
                PrefixNamespaceMapping.Add(prefix, ns);
            }
            else
            {
                PrefixNamespaceMapping[prefix] = ns;
            }
        }

        internal void ProcessPrefix(string p)
        {
            string[] arrays = p.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in arrays)
            {
                // Splitting at the first colon only keeps a namespace that holds a colon whole.
                string[] split = pair.Split(new[] { ':' }, 2, System.StringSplitOptions.RemoveEmptyEntries);
                this.AddPrefix(split[0], split[1]);
            }
        }

        internal void ProcessNamespaces(XmlSerializerNamespaces xmlSerializerNamespaces)
        {
            XmlQualifiedName[] ns = xmlSerializerNamespaces.ToArray();
            foreach (XmlQualifiedName q in ns)
            {

            }
        }

        /// <summary>
        /// Rebuilds the declaration string pair by pair, joined with single spaces; extra spaces in
        /// the input are dropped by RemoveEmptyEntries. With prefix "a:ns1 b:ns2", localPrefix "a"
        /// and globalPrefix "g", the result is "g:ns1 b:ns2", and a Meta property "a:temp" becomes
        /// "g:temp".
        /// </summary>
        internal void ReplacePrefixInEntity(IotEntity state, string localPrefix, string globalPrefix)
        {
            string[] arrays = state.prefix.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            string replace = "";

            // Pairs whose prefix differs from localPrefix are kept as they are; only the matching
            // pair gets the global prefix.
            for (int i = 0; i < arrays.Length; i++)
            {
                string pair = arrays[i];

                var replacementValue = pair;
                string[] split = pair.Split(new[] { ':' }, 2, System.StringSplitOptions.RemoveEmptyEntries);
                if (localPrefix.Equals(split[0]))
                {
                    replacementValue = (globalPrefix + ":" + split[1]);
                }

                if (i > 0)
                {
                    replace += " ";
                }
                replace += replacementValue;
            }

            // Stored back before the Meta pass, so the entity's declarations already name
            // globalPrefix when its properties are renamed.
            state.prefix = replace;
            this.ProcessNamespaces(state._xsns);

            foreach (Meta m in state.Metas)
            {
                string[] split = m.property.Split(new[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (localPrefix.Equals(split[0]))
                {
                    m.property = (globalPrefix + ":" + split[1]);
                }
            }
        }

        /// <summary>
        /// Joins the mapped namespace with everything after the first colon; a name without two
        /// non-empty colon-separated parts is returned unchanged.
        /// </summary>
        private string ExpandPrefix(string orgProperty)
        {
            string[] split = orgProperty.Split(new[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (split.Length > 1)
            {
                string ns = FindNamespace(split[0]);

                return (ns + orgProperty.Substring(orgProperty.IndexOf(':') + 1));
            }
            else
            {
                return (orgProperty);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a prefix that was never added.
        /// </summary>
        private string FindNamespace(string p)
        {
            return (PrefixNamespaceMapping[p]);
        }
    }
}
