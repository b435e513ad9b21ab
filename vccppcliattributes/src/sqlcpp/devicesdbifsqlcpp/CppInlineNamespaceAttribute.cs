  using System;
  
  namespace vc.cppcli.attributes.sqlcpp.devicesdbifsqlcpp
  {
      // Force C++ namespace for current namespace for VC++ CliWrapper
      [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
      class CppInlineNamespaceAttribute : Attribute
      {
          /// <summary>
          /// The text survives only as the constructor argument in the assembly metadata.
          /// </summary>
          public CppInlineNamespaceAttribute( string str )
          {
          }
      }
  }
