  using System;
  
  namespace vc.cppcli.attributes.sql.devicesdbif
  {
      // Force C++ namespace for current namespace for VC++ CliWrapper
      [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
      class CppInlineNamespaceAttribute : Attribute
      {
          /// <summary>
          /// The class is internal, so each assembly must carry its own copy.
          /// </summary>
          public CppInlineNamespaceAttribute( string str )
          {
          }
      }
  }
