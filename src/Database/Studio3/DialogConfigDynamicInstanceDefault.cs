/*
 * Dynamic instance config whose only change is opening `DynamicOptionsFormDefault`; parsing and
 * URI recognition are inherited.
 */
using System;

using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
  class DialogConfigDynamicInstanceDefault : DialogConfigDynamicInstance
  {
    public DialogConfigDynamicInstanceDefault(String name, CiTable<String> Conf)
      : base(name, Conf) { }

    public override OptionsDialog CreateDialog()
    { return new DynamicOptionsFormDefault(this, null);
    }

  }
}
