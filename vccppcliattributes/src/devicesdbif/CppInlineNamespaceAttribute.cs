  using System;
  
  namespace vc.cppcli.attributes.devicesdbif
  {
      // Force C++ namespace for current namespace for VC++ CliWrapper
      [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
      class CppInlineNamespaceAttribute : Attribute
      {
          /// <summary>
          /// The argument is discarded, so only the assembly metadata keeps the text.
          /// </summary>
          public CppInlineNamespaceAttribute( string str )
          {
          }
      }
  }
