/*
 * Maps between namespace prefixes and namespaces; lookup by namespace returns an array of
 * prefixes.
 */
namespace StorageManager
{
   public interface INamespacePrefixManagement
   {
      string[] LookupPrefix(string ns);
      bool AddPrefix(string prefix, string ns);
      string LookupNamespace(string prefix);
   }


}
