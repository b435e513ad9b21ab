  using System;
  
  namespace vc.cppcli.attributes.sqlcpp.devicesdbifsql
  {
      // Force C++ namespace for current namespace for VC++ CliWrapper
      [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
      class CppInlineNamespaceAttribute : Attribute
      {
          /// <summary>
          /// Because it is internal, this attribute cannot be shared across assemblies.
          /// </summary>
          public CppInlineNamespaceAttribute( string str )
          {
          }
      }
  }
