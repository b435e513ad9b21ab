  using System;
  
  namespace vc.cppcli.attributes.devicesdbifcpp
  {
      // Force C++ namespace for current namespace for VC++ CliWrapper
      [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
      class CppInlineNamespaceAttribute : Attribute
      {
          /// <summary>
          /// Nothing is stored, so reflection sees the text only as a constructor argument.
          /// </summary>
          public CppInlineNamespaceAttribute( string str )
          {
          }
      }
  }
