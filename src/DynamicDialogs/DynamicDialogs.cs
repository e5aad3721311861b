using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Text;

using StudioPlugin.TranslationProvider.Common;
using StudioPlugin.TranslationProvider.Database;

using System.Linq;
using Sdl.Desktop.IntegrationApi;

using System.Net;
using System.Resources;
using Sdl.Desktop.IntegrationApi.Interfaces;
using System.Drawing;
using System.IO;
using System.Collections;

namespace StudioPlugin.TranslationProvider.DynamicDialogs
{
  internal class DialogFieldBool : DialogField
  {
    bool resize;
    Regex TrueRe;
    Regex FalseRe;
    string TrueStr;
    string FalseStr;

    public DialogFieldBool(string dialogName, string fieldName, CiTable<string> Conf, DialogConfigDynamic dconf, string[] values)
      : base(dialogName, fieldName, Conf)
    {
      // values[0] names the kind of boolean. One value picks a preset, two give a custom true
      // pattern with a blank false value, and three give both. Any other count leaves the regexes
      // and strings null.
      switch (values.Length)
      {
        case 1:
          if (values[0].ToLower().Contains("int"))
          {
            // Any character other than '0' makes the value true. FalseRe is only used to build the
            // recognition regex, never to decide the checkbox.
            TrueRe = new Regex(@"[^0]");
            FalseRe = new Regex(@"^0(\.0+)?([Ee]0+)?$");
            TrueStr = "1";
            FalseStr = "0";
          }
          else if (values[0].ToLower().Contains("str"))
          {
            TrueRe = new Regex(@"\S");
            FalseRe = new Regex(@"^\s*$");
            TrueStr = "true";
            FalseStr = "";
          }
          else
          {
            TrueRe = new Regex(@"true", RegexOptions.IgnoreCase);
            FalseRe = new Regex(@"false", RegexOptions.IgnoreCase);
            TrueStr = "true";
            FalseStr = "false";
          }
          break;
        case 2:
          // values[1] serves both as the match pattern and as the literal text written back for
          // true, so it should read the same either way.
          TrueRe = new Regex(values[1]);
          FalseRe = new Regex(@"^\s*$");
          TrueStr = values[1];
          FalseStr = "";
          break;
        case 3:
          TrueRe = new Regex(values[1]);
          FalseRe = new Regex(values[2]);
          TrueStr = values[1];
          FalseStr = values[2];
          break;
      }
      // Long titles let the checkbox grow; short ones keep the fixed size.
      resize = Title.Length > dconf.AutoResizeLabels;
    }

    public override bool NeedsLabel { get { return false; } }

    public override System.Windows.Forms.Control BuildSelector(string value)
    {
      CheckBox t = new CheckBox()
      {
        Text = Title,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        Checked = false,
        AutoSize = resize
      };
      // Only TrueRe decides the state. Text matching neither pattern gives an unchecked box.
      if (value != null) t.Checked = TrueRe.IsMatch(value);
      else if (DefaultExpr != null) t.Checked = TrueRe.IsMatch(DefaultExpr);
      return t;
    }

    public override string ToRegex(bool mandatory, bool capture, Match m)
    {
      // When false is written as nothing, the field is recognised by the presence or absence of
      // the true text, so the group is always optional whatever 'mandatory' says.
      if (FalseStr == null || FalseStr.Trim().Length == 0)
        return "(" + (capture ? "" : "?:") + TrueRe.ToString() + ")?";
      else
        return "(" + (capture ? "" : "?:") + TrueRe.ToString() + "|" + FalseRe.ToString() + ")" + (mandatory ? "" : "?");
    }

    public string BoolToString(bool val)
    {
      return val ? TrueStr : FalseStr;
    }
  }

  internal class DialogFieldOther : DialogField
  {

    public DialogFieldOther(string dialogName, string fieldName, CiTable<string> Conf, string Type)
      : base(dialogName, fieldName, Conf)
    {
      // "restricted-" is 11 characters. Values listed under RestrictedValue keys are dropped from
      // the list or map unless one of their comma-separated patterns matches this machine.
      if (Type.StartsWith("restricted-"))
      {
        Type = Type.Substring(11);
        // Check distribution by IP
        foreach (string k in Conf.Keys)
          if (k.StartsWith(dialogName + ".Field." + fieldName + ".RestrictedValue", StringComparison.CurrentCultureIgnoreCase))
          {
            // Skips "<dialog>.Field.<field>.RestrictedValue" (7 + 16 fixed characters) plus one
            // separator. For dialog "Dlg" and field "Lang", 3 + 4 + 24 = 31 characters are removed
            // from "Dlg.Field.Lang.RestrictedValue.fr", leaving "fr".
            string val = k.Substring(dialogName.Length + fieldName.Length + 24);
            string pat = Conf[k];
            AppConfig.commonLogger.log("config", "Field " + Name + " has restriction for value " + val + " => " + pat);
            if (!pat.Split(',').Any(p => DatabaseProviderConfig.isValidIP(p, Dns.GetHostEntry(Dns.GetHostName()).AddressList, Dns.GetHostName())))
            {
              // Exclude the value
              AppConfig.commonLogger.log("config", "Our IP is not in the list : deleting " + val);
              // The value goes into the pattern as written, so regex syntax in it acts as pattern.
              // It is removed either right after the colon with its following separator, or with
              // its preceding separator. "list:a,b,c" without "b" gives "list:a,c"; without "a" it
              // gives "list:b,c".
              if (Type.StartsWith("list:")) Type = Regex.Replace(Type, @"(?<=:)" + val + @"([\s,]|$)|[\s,]" + val + @"(?=[\s,]|$)", "");
              // Removes the whole "val==Text" entry together with its trailing '|'.
              if (Type.StartsWith("map:")) Type = Regex.Replace(Type, val + @"==(.+?)(\||$)", "");
            }
          }
      }
      this.Type = Type;
    }

    public DialogFieldOther(string dialogName, string fieldName, CiTable<string> Conf, string Type, string Display) : this(dialogName, fieldName, Conf, Type)
    {
      this.Display = Display;
      AppConfig.commonLogger.log("dynamicform-detail", "Create field " + fieldName + " Display " + Display);
    }

    public DialogFieldOther(string title, string Type)
      : base(title)
    {
      this.Type = Type;
    }

    public override bool NeedsLabel { get { return true; } }
    /// <summary>Description of legal values of this field</summary>
    public string Type { get; protected set; }
    /// <summary>Means of formatting for this field</summary>
    public string Display { get; private set; }
    ///<summary>Calculated default value</summary>
    public string DefaultVal
    {
      get
      {
        string def = DefaultExpr;
        if (def == null) return "";
        // Interpolation only runs when the expression contains a variable marker.
        if (def.Contains('$')) def = AppConfig.commonInterpolation.Vars_Interpolation(def, new CiTable<string>(), null);
        // A default that fails validation against the type is shown as empty rather than as an
        // invalid value.
        if (Type != null && Type.Trim().Length > 0)
        {
          // All call except in the constructor, the Name attribute is defined
          if (!AppConfig.commonInterpolation.validate(Name, def, Type)) return "";
        }
        return def;
      }
    }

    public override System.Windows.Forms.Control BuildSelector(string value)
    {
      Control ctrl;
      if (Type == null)
        ctrl = new TextBox() { Text = (value != null) ? value : DefaultVal };
      else if (Type.StartsWith("pass", StringComparison.CurrentCultureIgnoreCase))
        ctrl = new TextBox() { PasswordChar = '*', Text = (value != null) ? value : "" };
      else if (Type.StartsWith("list:", StringComparison.CurrentCultureIgnoreCase))
      {
        ComboBox cb = new ComboBox();
        int w = 0;
        foreach (string item in Type.Substring(5).Split(' ', ','))
        {
          cb.Items.Add(item);
          if (item.Length > w) w = item.Length;
        }
        if (value != null) cb.SelectedItem = value;
        else cb.SelectedItem = DefaultVal;
        // The box is only ever narrowed. Ten pixels per character plus 25, so a longest item of 6
        // characters gives 85.
        if (w * 10 + 25 < cb.Width) cb.Width = w * 10 + 25;
        return cb;
      }
      else if (Type.StartsWith("map:", StringComparison.CurrentCultureIgnoreCase))
      {
        ComboBox cb = new ComboBox();
        foreach (string s in Type.Substring(4).Split('|'))
          cb.Items.Add(new ListItem { Value = s.Substring(0, s.IndexOf("==")), Text = s.Substring(s.IndexOf("==") + 2) });
        if (value == null) value = DefaultVal;
        foreach (object item in cb.Items)
        {
          if (item is ListItem)
          {
            if ((item as ListItem).Value.Equals(value))
            {
              cb.SelectedItem = item;
              break;
            }
          }
          else if (item is string)
          {
            if (item.Equals(value))
            {
              cb.SelectedItem = item;
              break;
            }
          }
        }

        return cb;
      }
      else if (Type.StartsWith("int"))
      {
        NumericUpDown t = new NumericUpDown()
        {
          TextAlign = HorizontalAlignment.Right
        };
        // Reads bounds such as "int 1-100" as minimum 1 and maximum 100. Numbers too large for int
        // are ignored and the control keeps its own defaults.
        Match m = Regex.Match(Type, @"(\d+)(\D+)(\d+)");
        if (m.Success)
        {
          try
          {
            t.Minimum = (int.Parse(m.Groups[1].Value));
            t.Maximum = (int.Parse(m.Groups[3].Value));
          }
          catch { }
        }
        else
        {
          t.Minimum = 0;
          t.Maximum = int.MaxValue;
        }
        if (value != null)
        {
          // Non-numeric or out-of-range text leaves the control at its current value.
          try { t.Value = (int.Parse(value)); }
          catch { } // Can be interpolated
        }
        else if (DefaultExpr != null)
        {
          try { t.Value = (int.Parse(DefaultVal)); }
          catch { } // Can be interpolated
        }
        return t;
      }
      else if (Type.StartsWith("string"))
      {
        TextBox t = new TextBox();
        // The operator part ("string =~ " and the like) is 10 characters; the rest is the mask.
        if (Type.Length > 10)  //"string %% "
        {
          string mask = Type.Substring(10);
          // A trailing ":N" gives 15 pixels per character, capped at 400.
          Match m = Regex.Match(mask, @":(\d+)\s*$");
          if (m.Success)
          {
            t.Width = (int.Parse(m.Groups[1].Value)) * 15;
            if (t.Width > 400) t.Width = 400;
          }
          if (Type.StartsWith("string =~ "))
          {
            // Convert to something where reversing the Regex is possible for formatting
            mask = mask.Replace(@"\d", "0").Replace(@"\w", "W");
            mask = mask.Replace("[A-Z]", "U").Replace("[a-z]", "L").Replace("[A-Za-z]", "A").Replace("[A-Za-z0-9_]", "W");
            // '+' and '*' become 30 copies of the preceding character, so an open-ended part fills
            // 30 places.
            mask = Regex.Replace(mask, @"(.)[\+\*]", delegate (Match item)
            {
              StringBuilder x = new StringBuilder();
              for (int i = 0; i < 30; i++) x.Append(item.Groups[1].Value);
              return x.ToString();
            });
            // {n} gives n copies and {n,m} gives m copies, so MaxLength allows the longest form.
            // "[A-Z]{2}\d{4}" becomes "UU0000".
            mask = Regex.Replace(mask, @"(.)\{(\d+)(,\d+)?\}", delegate (Match m1)
            {
              int n = int.Parse(m1.Groups[3].Success ? m1.Groups[3].Value.Substring(1) : m1.Groups[2].Value);
              StringBuilder x = new StringBuilder();
              for (int i = 0; i < n; i++) x.Append(m1.Groups[1].Value);
              return x.ToString();
            });
            AppConfig.commonLogger.log("dynamicform-config", "Format for " + Type + " = " + mask);
          }
          t.Text = (value != null) ? value : ((DefaultExpr != null) ? DefaultVal : mask);
          AppConfig.commonLogger.log("", "Reformat " + t.Text + " as " + Display);
          if (Display != null) t.Text = VarInterpolation.FormatString(t.Text, Display); // For better mask, use Long date string
          t.MaxLength = mask.Length;
          t.Width = mask.Length * 15;
          if (t.Width > 400) t.Width = 400;
          // Purely numeric masks such as "0000" are right-aligned like numbers.
          if (Regex.IsMatch(mask, @"^\d+(\.\d+)?$")) t.TextAlign = HorizontalAlignment.Right;
         }
        return t;
      }
      else
        ctrl = new TextBox() { Text = (value != null) ? value : DefaultVal };
      return ctrl;
    }


    public override string ToRegex(bool mandatory, bool capture, Match m)
    {
      return ToRegex(Type, Name, mandatory, capture, m);
    }
    public static string ToRegex(string type, string name, bool mandatory, bool capture, Match m)
    {
      // The non-capturing form is made by swapping the leading "(" of the capturing form for
      // "(?:".
      if (!capture) return "(?:" + ToRegex(type, name, mandatory, true, m).Substring(1); // Does not work for enums "map:" or "list:"
      if (type == null || type.Trim().Length == 0) return mandatory ? @"(.+)" : @"(.*)";
      if (type.StartsWith("changer", StringComparison.CurrentCultureIgnoreCase))
        // Changers are almost like simple fields. The interpolated variable does not contain the alternatives
        return ToRegex(type.Substring(7).Trim(), name, mandatory, capture, m);
      if (type.StartsWith("restricted-", StringComparison.CurrentCultureIgnoreCase))
        // Restrictions are handled elsewhere
        return ToRegex(type.Substring(11).Trim(), name, mandatory, capture, m);

      // Can be interpolated, repeated for each list element
      if (type.StartsWith("list:", StringComparison.CurrentCultureIgnoreCase))
      {
        string[] items = type.Substring(5).Split(new char[] { ' ', ',' });
        CiTable<string> vars = new CiTable<string>();
        for (int i = 0; i < items.Length; i++)
        {
          // Each item is put in as the field value and the template from m is evaluated, so the
          // alternatives are the interpolated texts. They are joined without escaping.
          vars["Field." + name] = items[i];
          items[i] = AppConfig.commonInterpolation.Evaluate(m, vars, null);
        }
        return "(" + string.Join("|", items) + ")" + (mandatory ? "" : "?");
      }
      if (type.StartsWith("map:", StringComparison.CurrentCultureIgnoreCase))
      {
        string[] vals = type.Substring(4).Split('|');
        for (int i = 0; i < vals.Length; i++)
          vals[i] = vals[i].Substring(0, vals[i].IndexOf("=="));
        CiTable<string> vars = new CiTable<string>();
        for (int i = 0; i < vals.Length; i++)
        {
          vars["Field." + name] = vals[i];
          vals[i] = AppConfig.commonInterpolation.Evaluate(m, vars, null);
        }
        return "(" + string.Join("|", vals) + ")" + (mandatory ? "" : "?");
      }
      return VarInterpolation.FieldTypeToRegex(type) + (mandatory ? "" : "?");
    }
  }
  /// <summary>
  /// The value given for the field remains, but another control is presented to change an associate value
  /// Example : host-native-service : service selection changes the default host ; host selection changes the default service
  /// </summary>
  internal class DialogFieldChanger : DialogFieldOther
  {
    DialogFieldOther subField;
    DialogConfigDynamic[] applyTo;
    CiTable<string> Conf;
    bool restrictedChange;
    bool restrictedChangeSave;
    string _lastSetVal = null; // We may create a new field but we do not want the global default to be used forever

    /// <summary>
    /// "changer " is 8 characters. The base constructor still sees any "restricted-" prefix and
    /// filters the values.
    /// </summary>
    public DialogFieldChanger(string dialogName, string fieldName, CiTable<string> Conf, DialogConfigDynamic[] applyTo, string typeSpec) : base(dialogName, fieldName, Conf, typeSpec.StartsWith("changer ") ? typeSpec.Substring(8) : typeSpec)
    {
      DialogTitle = Conf[dialogName + ".Field." + fieldName + ".Dialog.Title"];
      // Type is already filtered and unprefixed here, so the sub-field does not repeat the IP
      // check.
      subField = new DialogFieldOther(dialogName, fieldName, Conf, Type);
      this.Conf = Conf;

      this.applyTo = applyTo;
      // Each config is told about this changer so it can be reconfigured when the value changes.
      foreach (DialogConfigDynamic dc in applyTo) dc.AddChanger(this);

      // RestrictedChange disables the Change button. RestrictedChangeSave hides "Set default".
      restrictedChange = !DatabaseProviderConfig.IsAllowedForCurrent(Conf[dialogName + ".Field." + Name + ".RestrictedChange"]);
      restrictedChangeSave = !DatabaseProviderConfig.IsAllowedForCurrent(Conf[dialogName + ".Field." + Name + ".RestrictedChangeSave"]);
    }

    public string DialogTitle { get; private set; }

    public override System.Windows.Forms.Control BuildSelector(string value)
    {
      Control ctrl = subField.BuildSelector(value);
      // The value is changed only through the helper dialog, which also reconfigures dependent
      // fields.
      ctrl.Enabled = false; // No direct change
      return ctrl;
    }

    public override Button Helper(DynamicForm dialog, Control box, bool disabled)
    {
      Button helper = new Button()
      {
        Text = "Change",
        Width = 90,
        Enabled = !disabled && !restrictedChange
      };

      helper.Click += delegate
      {
        object sel = DisplayForm(dialog);
        if (sel != null)
        {
          (box as ComboBox).SelectedItem = sel;
          // Reconfigure needs the string value
          string val = null;
          // For any other item type val stays null and Reconfigure receives null.
          if (sel is string) val = sel.ToString();
          if (sel is ListItem) val = (sel as ListItem).Value;

          foreach (DialogConfigDynamic dc in applyTo)
          {
            dc.Reconfigure(Conf, Name, val);
          }
        }
      };
      return helper;
    }

    public object DisplayForm(Form dialog)
    {
      Form listForm = new Form { Text = DialogTitle, Width = 270, Height = 100 };
      listForm.Owner = dialog;
      listForm.StartPosition = FormStartPosition.CenterParent;
      TableLayoutPanel tlp = new TableLayoutPanel
      {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        RowCount = 1,
        ColumnCount = 2
      };
      listForm.Controls.Add(tlp);
      tlp.Dock = DockStyle.Top;
      tlp.Controls.Add(new Label { Text = Name });
      // A default saved during this session wins over the configured default, which is not
      // reloaded.
      Control ctrl = subField.BuildSelector((_lastSetVal != null) ? _lastSetVal : DefaultVal);
      tlp.Controls.Add(ctrl);

      if (!restrictedChangeSave)
      {
        TableLayoutPanel buttonsPanel = new TableLayoutPanel
        {
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          RowCount = 1,
          ColumnCount = 3
        };
        listForm.Controls.Add(buttonsPanel);
        buttonsPanel.Dock = DockStyle.Bottom;
        buttonsPanel.Controls.Add(new Button { Text = "OK for now", DialogResult = DialogResult.OK });
        Button dflt = new Button { Text = "Set default" };
        buttonsPanel.Controls.Add(dflt);
        dflt.Click += delegate (Object ev, EventArgs obj) {
          try
          {
            object sel = (ctrl as ComboBox).SelectedItem;
            if (sel is string) _lastSetVal = sel.ToString();
            if (sel is ListItem) _lastSetVal = (sel as ListItem).Value;
            // Saved under DialogAlternatives as "Changers.Field.<name>.Default" in the install
            // folder's ini.
            IniFile.ChangeOneValue(System.IO.Path.Combine(AppConfig.Install_Dir, "Plugin-Config.ini"), "DialogAlternatives", "Changers.Field." + Name + ".Default", _lastSetVal);
          }
          catch (Exception ex)
          {
            AppConfig.commonLogger.log("", "Could not save default: " + ex.Message);
          }
          // Closes the modal dialog with OK even when saving failed, so the selection is still
          // applied.
          listForm.DialogResult = DialogResult.OK;
        };
        buttonsPanel.Controls.Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel });
      }
      else
      {
        TableLayoutPanel buttonsPanel = new TableLayoutPanel
        {
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          RowCount = 1,
          ColumnCount = 2
        };
        listForm.Controls.Add(buttonsPanel);
        buttonsPanel.Dock = DockStyle.Bottom;
        buttonsPanel.Controls.Add(new Button { Text = "OK", DialogResult = DialogResult.OK });
        buttonsPanel.Controls.Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel });
      }

      if (listForm.ShowDialog(dialog) == DialogResult.OK)
      {
        try
        {
          // If the sub-field did not build a ComboBox, the cast gives null, the exception is
          // caught and null is returned.
          return (ctrl as ComboBox).SelectedItem;
        }
        catch { }
      }
      return null;
    }

  }

  /// <summary>Server reference replaces the hard coded one when the user wants that</summary>
  internal abstract class DialogFieldOnServer : DialogFieldOther
  {
    /// <summary>
    /// Parameters for getting values for an "enum" dynamic field, Type is "ref:" and the list of pairs is actually retrieved from the URL
    /// These parameters may be in a section belonging to the field
    /// </summary>
    public DialogFieldOnServer(string dialogName, string fieldName, CiTable<string> Conf, string Type, string Display) : base(dialogName, fieldName, Conf, Type, Display)
    {
      // Each ListService setting is looked up under the dialog first. It falls back to
      // "Common.Field.<field>" when missing or empty.
      ListServiceUrl = Conf[dialogName + ".Field." + fieldName + ".ListService.Url"];
      if (ListServiceUrl == null || ListServiceUrl.Length == 0) ListServiceUrl = Conf["Common.Field." + fieldName + ".ListService.Url"];
      ListServiceAuth = Conf[dialogName + ".Field." + fieldName + ".ListService.Auth"];
      if (ListServiceAuth == null || ListServiceAuth.Length == 0) ListServiceAuth = Conf["Common.Field." + fieldName + ".ListService.Auth"];
      ListServiceExpect = Conf[dialogName + ".Field." + fieldName + ".ListService.Expect"];
      if (ListServiceExpect == null || ListServiceExpect.Length == 0) ListServiceExpect = Conf["Common.Field." + fieldName + ".ListService.Expect"];
      ListServiceValue = Conf[dialogName + ".Field." + fieldName + ".ListService.Value"];
      if (ListServiceValue == null || ListServiceValue.Length == 0) ListServiceValue = Conf["Common.Field." + fieldName + ".ListService.Value"];
      ListServiceStart = Conf[dialogName + ".Field." + fieldName + ".ListService.Start"];
      if (ListServiceStart == null || ListServiceStart.Length == 0) ListServiceStart = Conf["Common.Field." + fieldName + ".ListService.Start"];
      ListServiceEnd = Conf[dialogName + ".Field." + fieldName + ".ListService.End"];
      if (ListServiceEnd == null || ListServiceEnd.Length == 0) ListServiceEnd = Conf["Common.Field." + fieldName + ".ListService.End"];
    }

    public string ListServiceUrl { get; internal set; }
    private string
      ListServiceAuth,
      ListServiceStart,
      ListServiceEnd,
      ListServiceExpect,
      ListServiceValue;
    /// <summary>Get the values requested by the protocol</summary>
    protected IEnumerable<string> GetValues(CiTable<string> vars) // Where the "ref:" part of the type was cut
    {
      HttpWebRequest request = WebRequest.Create(AppConfig.commonInterpolation.Vars_Interpolation(ListServiceUrl, vars, null)) as HttpWebRequest;
      request.Method = "GET";
      if (ListServiceAuth != null && ListServiceAuth.Length > 0)
      {
        string auth = AppConfig.commonInterpolation.Vars_Interpolation(ListServiceAuth, vars, null);
        // The interpolated text (normally "user:password") is sent as UTF-8 Base64 Basic
        // credentials.
        request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(auth)));
      }
      // The local proxy is only set when there is no default proxy or the default proxy would be
      // used for this URI.
      if (WebRequest.DefaultWebProxy == null || !WebRequest.DefaultWebProxy.IsBypassed(request.RequestUri))
        request.Proxy = new DatabaseInstanceConfig().GetLocalHttpProxy(request.RequestUri.Host, AppConfig.commonLogger);
      // Without a Start marker, collection begins at the first line.
      bool isIn = (ListServiceStart == null || ListServiceStart.Trim().Length == 0);
      using (Stream strm = request.GetResponse().GetResponseStream())
      {
        using (StreamReader reader = new StreamReader(strm))
        {
          string expect = AppConfig.commonInterpolation.Vars_Interpolation(ListServiceExpect, vars, null);
          AppConfig.commonLogger.log("dynamicform-check", "Searching for " + expect);
          string line;
          while ((line = reader.ReadLine()) != null)
          {
            AppConfig.commonLogger.log("dynamicform-check-detailed", "RECEIVED: " + line);
            if (!isIn)
            {
              // The line holding the Start marker is itself scanned for values.
              if (line.Contains(ListServiceStart))
              {
                isIn = true;
                AppConfig.commonLogger.log("dynamicform-check-detailed", "Start point found");
              }
            }
            if (isIn)
            {
              foreach (Match m1 in Regex.Matches(line, expect))
                if (m1.Success)
                  yield return Regex.Replace(ListServiceValue, @"\$(\d+)", m2 => m1.Groups[int.Parse(m2.Groups[1].Value)].Value);
              // The End line is scanned before stopping.
              if (ListServiceEnd != null) if (ListServiceEnd.Trim().Length > 0) if (line.Contains(ListServiceEnd)) break;
            }
          }
        }
      }
      yield break;
    }
  }

  internal class DialogFieldTextHelped : DialogFieldOnServer
  {
    public DialogFieldTextHelped(string dialogName, string fieldName, CiTable<string> Conf, string Type, string Display) : base(dialogName, fieldName, Conf, Type, Display) { }

    public override Button Helper(DynamicForm dialog, Control box, bool disabled)
    {
      Button helpSel = new Button
      {
        Text = "...",
        Width = 50,
        Enabled = !disabled
      };

      helpSel.Click += delegate (Object ev, EventArgs obj)
      {
        Form listForm = new Form { Text = "Existing memories", Width = 300, Height = 230 };
        ListBox values = new ListBox { Height = 150 };
        listForm.Controls.Add(values);
        values.Dock = DockStyle.Top;
        try
        {
          // Current form values drive the URL and authentication interpolation.
          foreach (string val in GetValues(dialog.ActualValues))
          {
            values.Items.Add(val);
          }
        }
        catch (Exception e) // the list stays empty
        {
          // Failures are only logged; the user sees an empty list.
          AppConfig.commonLogger.log("", "List service " + ListServiceUrl + ": " + e.Message);
        }
        TableLayoutPanel buttonsPanel = new TableLayoutPanel
        {
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          RowCount = 1,
          ColumnCount = 2
        };
        listForm.Controls.Add(buttonsPanel);
        buttonsPanel.Dock = DockStyle.Bottom;
        buttonsPanel.Controls.Add(new Button { Text = "OK", DialogResult = DialogResult.OK });
        buttonsPanel.Controls.Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel });

        if (listForm.ShowDialog(dialog) == DialogResult.OK && values.SelectedItem != null)
          box.Text = values.SelectedItem.ToString();
      };
      return helpSel;
    }
  }

  /// <summary>
  /// This field only exists with values that apply to a restriction such as 'enum'.
  /// It verifies the server connection ONLY when a change of another field is signalled by a DynamicField
  /// </summary>
  internal class DialogFieldConfigEnum : DialogFieldOnServer
  {
    public DialogFieldConfigEnum(string dialogName, string fieldName, CiTable<string> Conf, string Type) : base(dialogName, fieldName, Conf, Type, null) { }

    /// <summary>
    /// Called when another field is changed. If there is configuration enabled, the dependent lists are recalculated
    /// </summary>
    public void Reconfigure(string fieldName, string newValue)
    {
      char sep = ' ';
      if (Type.StartsWith("map:")) sep = '|';
      // Keeps the prefix up to and including ':', such as "list:" or "map:".
      StringBuilder newLst = new StringBuilder(Type.Substring(0, Type.IndexOf(':') + 1));
      CiTable<string> crit = new CiTable<string>();
      // Both spellings are set so either "$name" form in the service settings resolves.
      crit[fieldName] = crit["Field." + fieldName] = newValue;
      // For "map:" the service must return "key==Text" entries, since they are joined with '|'
      // unchanged.
      foreach (string item in GetValues(crit)) newLst.Append(item).Append(sep);
      AppConfig.commonLogger.log("dynamicform-check-detailed", "Type to set: " + newLst);
      // With no values returned, Type is left as it was; otherwise the trailing separator is
      // dropped. "a" and "b" give "list:a b".
      if (!newLst.ToString().EndsWith(":")) Type = newLst.ToString(0, newLst.Length - 1);
    }
  }

  /// <summary>
  /// Data structure for recognition only when names give no information
  /// </summary>
  public class DynamicRecognition
  {
    internal static Dictionary<Uri, WeakReference> cache = new Dictionary<Uri, WeakReference>();

    public DialogConfigDynamicInstance ConfigReference { get; set; }
    public CiTable<string> Values { get; set; }
    public string ShortName { get; set; }
    public string LongName { get; set; }
    public bool? ReadOnly { get; set; }

    ///<summary>Recalculate the fields that are based on an enumeration : here we add the changers</summary>
    internal void Reconfigure(IEnumerable<DialogConfigChanger> changers)
    {
      string val = null;
      foreach (DialogConfigChanger chg in changers)
      {
        // The "Field."-prefixed key wins. Changers with no value under either key are skipped.
        val = Values["Field." + chg.AsField.Name];
        if (val == null) val = Values[chg.AsField.Name];
        if (val == null) continue;
        ConfigReference.Reconfigure(AppConfig.COMMON_INI_FILE["DialogAlternatives"], chg.AsField.Name, val);
      }
    }
  }
}
