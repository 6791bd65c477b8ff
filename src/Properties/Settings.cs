using System.CodeDom.Compiler;
using System.Configuration;

namespace OutlookAddIn1.Properties
{
  [GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.0.0.0")]
  internal sealed class Settings : ApplicationSettingsBase
  {
    private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));

    public static Settings Default { get { return defaultInstance;}}
  }
}
