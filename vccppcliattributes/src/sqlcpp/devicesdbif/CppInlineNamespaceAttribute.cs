  using System;
  
  namespace vc.cppcli.attributes.sqlcpp.devicesdbif
  {
      // Force C++ namespace for current namespace for VC++ CliWrapper
      [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
      class CppInlineNamespaceAttribute : Attribute
      {
          /// <summary>
          /// The constructor body is empty, so no instance property exposes the text.
          /// </summary>
          public CppInlineNamespaceAttribute( string str )
          {
          }
      }
  }
