  using System;
  
  namespace vc.cppcli.attributes.sql.devicesdbifsql
  {
      // Force C++ namespace for current namespace for VC++ CliWrapper
      [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
      class CppInlineNamespaceAttribute : Attribute
      {
          /// <summary>
          /// Several may be applied to one assembly, and each keeps its text only in metadata.
          /// </summary>
          public CppInlineNamespaceAttribute( string str )
          {
          }
      }
  }
