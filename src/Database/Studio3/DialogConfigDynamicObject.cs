/*
 * Dialog configuration for an object form that has no URI: `UriString` reads null and ignores
 * writes. When built from configuration, it gathers per-field "CheckEqual" expressions, and
 * `CheckCompareValues` reports the fields whose current value differs from the interpolated
 * expression.
 */
using System;

using StudioPlugin.TranslationProvider.Common;

namespace StudioPlugin.TranslationProvider.Database
{
  class DialogConfigDynamicObject : DialogConfigDynamic
  {

    public DialogConfigDynamicObject(String name, CiTable<String> Conf)
      : base(name, Conf)
    {
      // Matches keys under any prefix that end in ".Field.<name>.CheckEqual". If several keys
      // match one field, the last in key order wins.
      foreach (DialogField[] line in Lines)
        foreach (DialogField field in line)
          foreach (String key in Conf.Keys)
            if (key.EndsWith(".Field." + field.Name + ".CheckEqual",
                    StringComparison.CurrentCultureIgnoreCase))
              EqFields[field.Name] = Conf[key];
    }

    /// <summary>
    /// The initializer runs before the base constructor call, so the table exists when the
    /// constructor body fills it. The `lines` constructor leaves it empty.
    /// </summary>
    private CiTable<String> EqFields = new CiTable<string>();

    public DialogConfigDynamicObject(String title, DialogField[][] lines)
      : base(title, lines) { }




    public override string UriString { get { return null; } protected set { } }
    public override OptionsDialog CreateDialog() { return new DynamicObjectForm(this, null); }

    /// <summary>
    /// Each expression is interpolated against `cmpValues`, and any differing field maps to its raw
    /// expression in the result. `thisValues` must hold a "Field.&lt;name&gt;" value for every
    /// checked field.
    /// </summary>
    public CiTable<String> CheckCompareValues(CiTable<String> thisValues, CiTable<String> cmpValues)
    {
      CiTable<String> ret = new CiTable<string>();
      foreach (String field in EqFields.Keys)
      {
        String cmpVal = VarInterpolation.Vars_Interpolation(EqFields[field], cmpValues, cmpValues, AppConfig.commonLogger, null);
        if (!thisValues["Field." + field].Equals(cmpVal))
        {
          AppConfig.commonLogger.log("", "Compare " + field + " => " + thisValues["Field." + field] + " / " + cmpVal);
          ret[field] = EqFields[field];
        }
      }        
      return ret;
    }
  }
}
