namespace VRKneeboardLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    using SharpDX.DirectInput;

    /// <summary>
    /// Identifies a button on a tablet or stylus.
    /// </summary>
    public class PenTabletButton
    {
        /// <summary>
        /// The globally-unique identifier of the tablet.
        /// </summary>
        public string TabletId { get; }

        /// <summary>
        /// The index of the button, starting from 0.
        /// </summary>
        public int Button { get; }

        /// <summary>
        /// True if the button belongs to the tablet itself, or false if it is on the stylus.
        /// </summary>
        public bool IsTablet { get; }

        /// <summary>
        /// Constructs a <see cref="PenTabletButton"/> instance.
        /// </summary>
        /// <param name="tabletId">The tablet's global ID.</param>
        /// <param name="btn">The index of the button, starting from 0.</param>
        /// <param name="isTablet">True if the button belongs to the tablet itself, or false if it is on the stylus.</param>
        public PenTabletButton(string tabletId, int btn, bool isTablet)
        {
            // The ID is stored as given and no null check is done; Equals, GetHashCode and
            // Serialize all read it, so a null ID makes them throw.
            this.TabletId = tabletId;
            this.Button = btn;
            this.IsTablet = isTablet;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var a = obj as PenTabletButton;
            if (a == null)
            {
                return false;
            }

            // The tablet ID is compared with ordinal string equality, so IDs differing only in
            // case count as different buttons.
            return a.Button == this.Button && a.IsTablet == this.IsTablet && a.TabletId.Equals(this.TabletId);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The shown number is the tablet's 1-based position in the current tablet list, so the
            // same button can print differently after tablets are added or removed.
            var list = VrkTabletManager.GetTablets();
            int idx = -1;
            for (int i = 0; i < list.Length; ++i)
            {
                if (list[i].TabletId.Equals(this.TabletId))
                {
                    idx = i + 1;
                    break;
                }
            }

            // "NC" is shown when the tablet is not in the current list.
            var name = "NC";
            if (idx > 0)
            {
                name = idx.ToString();
            }

            // The button is shown 1-based, so index 0 prints as button 1.
            return $"PenTablet {name} {(this.IsTablet ? "Tablet" : "Stylus")} {this.Button + 1}";
        }

        /// <summary>
        /// Serializes the structure for easy saving to a configuration file.
        /// </summary>
        /// <returns>The serialized text.</returns>
        public string Serialize()
        {
            // Format is "<id>,T<n>" or "<id>,S<n>", e.g. tablet button 2 gives "abc,T2". Parse
            // splits at the last comma, so the ID itself may contain commas.
            return $"{this.TabletId},{(this.IsTablet ? 'T' : 'S')}{this.Button}";
        }

        /// <summary>
        /// Parses a serialized instance of this structure.
        /// </summary>
        /// <param name="id">The serialized text.</param>
        /// <returns>The structure, or null if it could not be parsed.</returns>
        public static PenTabletButton Parse(string id)
        {
            // A null input throws here rather than returning null.
            int last = id.LastIndexOf(',');
            if (last < 0)
            {
                return null;
            }

            string tabletId = id.Substring(0, last);
            // Any letter other than 'T' reads as a stylus button. Text ending in the comma throws
            // IndexOutOfRangeException instead of returning null.
            bool isTablet = id[last + 1] == 'T';
            // A single letter after the comma leaves an empty number, which fails TryParse and
            // gives null.
            if (!int.TryParse(id.Substring(last + 2), out int btn))
            {
                return null;
            }

            return new PenTabletButton(tabletId, btn, isTablet);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Uses the same three fields as Equals, so equal instances always hash alike.
            int hashCode = -2128828427;
            hashCode = (hashCode * 16780787) + this.TabletId.GetHashCode();
            hashCode = (hashCode * 16780787) + this.IsTablet.GetHashCode();
            hashCode = (hashCode * 16780787) + this.Button;
            return hashCode;
        }
    }

    /// <summary>
    /// Identifies button, POV hat, or POV angle on a joystick.
    /// </summary>
    public class JoyBtnPov
    {
        /// <summary>
        /// Constructs the class for a button.
        /// </summary>
        /// <param name="stick">The joystick.</param>
        /// <param name="btn">The button index, starting from 0.</param>
        public JoyBtnPov(Joystick stick, int btn)
        {
            this.Stick = stick;
            // The same field holds the button index or the POV number; PovState tells which one it
            // is.
            this.index = btn;
        }

        /// <summary>
        /// Constructs the class for a POV direction.
        /// </summary>
        /// <param name="stick">The joystick.</param>
        /// <param name="pov">The POV hat number, starting from 0.</param>
        /// <param name="state">The angle of the POV direction.</param>
        public JoyBtnPov(Joystick stick, int pov, int state) : this(stick, pov)
        {
            // A state of -1 makes the instance read as a button even though this constructor was
            // called.
            this.PovState = state;
        }

        /// <summary>
        /// The joystick device.
        /// </summary>
        public Joystick Stick { get; }

        /// <summary>
        /// The button index.
        /// </summary>
        public int Button => this.index;

        /// <summary>
        /// The POV number.
        /// </summary>
        public int Pov => this.index;

        /// <summary>
        /// True if the structure refers to a POV direction.
        /// If false, then it refers to a button instead.
        /// </summary>
        public bool IsPov => this.PovState != -1;

        /// <summary>
        /// The POV angle, or -1 if it is a button instead.
        /// </summary>
        public int PovState { get; } = -1;

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var a = obj as JoyBtnPov;
            if (a == null)
            {
                return false;
            }

            // Sticks are matched by instance GUID, so twin sticks with one name stay apart. POV
            // entries compare the hat number and the angle, and a POV never equals a button.
            return this.Stick.Information.InstanceGuid.Equals(a.Stick.Information.InstanceGuid) &&
                (this.index == a.index) && (this.PovState == a.PovState);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            if (this.IsPov)
            {
                return
                    $"{this.Stick.Information.InstanceName} POV{this.Pov} {this.AngleToDir(this.PovState)}";
            }
            else
            {
                return $"{this.Stick.Information.InstanceName} BTN{this.Button}";
            }
        }

        /// <summary>
        /// Angles are in hundredths of a degree, clockwise from up: 4500 is 45°, so each direction
        /// covers a 90° sector centred on 0, 9000, 18000 and 27000; a boundary angle such as
        /// 31500 goes to the next direction clockwise.
        /// </summary>
        private string AngleToDir(int pov)
        {
            if (pov >= 31500 || pov < 4500)
            {
                return "UP";
            }
            else if (pov >= 4500 && pov < 13500)
            {
                return "RIGHT";
            }
            else if (pov >= 13500 && pov < 22500)
            {
                return "DOWN";
            }
            else if (pov >= 22500 && pov < 31500)
            {
                return "LEFT";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Serialize the structure for easy saving to a configuration file.
        /// There's no guarantee that the controller will remain the same
        /// order after reboot, so instead we record that controller's GUID.
        /// </summary>
        /// <returns>The serialized form.</returns>
        public string Serialize()
        {
            if (this.IsPov)
            {
                // POV form is "<guid>,<hat>,<angle>", button form is "<guid>,<button>"; the field
                // count tells them apart in Parse.
                return $"{this.Stick.Information.InstanceGuid},{this.Pov},{this.PovState}";
            }
            else
            {
                return $"{this.Stick.Information.InstanceGuid},{this.Button}";
            }
        }

        /// <summary>
        /// Deserializes the structure.
        /// </summary>
        /// <param name="input">The <see cref="DirectInput"/> engine to use to create a <see cref="Joystick"/> device.</param>
        /// <param name="id">The serialized text.</param>
        /// <returns>The structure, or null if it could not be parsed.</returns>
        public static JoyBtnPov Parse(DirectInput input, string id)
        {
            var args = id.Split(',');
            // Two fields mean a button and three mean a POV; anything else is rejected.
            if (args.Count() != 2 && args.Count() != 3)
            {
                return null;
            }

            if (!Guid.TryParse(args[0], out Guid guid))
            {
                return null;
            }

            if (!int.TryParse(args[1], out int btn))
            {
                return null;
            }

            // A device is created from the GUID before the POV field is checked, so a bad angle
            // still costs a device creation. The Joystick constructor may throw if the device is
            // absent.
            Joystick stick = new Joystick(input, guid);

            if (args.Count() == 3)
            {
                if (!int.TryParse(args[2], out int povState))
                {
                    return null;
                }

                return new JoyBtnPov(stick, btn, povState);
            }
            else
            {
                return new JoyBtnPov(stick, btn);
            }
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            int hashCode = -2128829675;
            // The instance GUID, the index and PovState: the fields that Equals compares.
            hashCode = (hashCode * 16780201) + (this.Stick != null ? this.Stick.Information.InstanceGuid.GetHashCode() : 0);
            hashCode = (hashCode * 16780201) + this.Button;
            hashCode = (hashCode * 16780201) + this.PovState;
            return hashCode;
        }

        private readonly int index;
    }

    /// <summary>
    /// Identifies a button press on a joystick.
    /// </summary>
    public class JoyControllerEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs the class.
        /// </summary>
        /// <param name="jb">The button/POV.</param>
        public JoyControllerEventArgs(JoyBtnPov jb)
        {
            this.JoyBtn = jb;
        }

        /// <summary>
        /// The button/POV identifier.
        /// </summary>
        public JoyBtnPov JoyBtn { get; }
    }

    /// <summary>
    /// Identifies a combination of keys on the keyboard.
    /// </summary>
    /// <example>
    /// new KeyCombo(new[] { Key.LeftShift, Key.LeftControl, Key.M });
    /// </example>
    public class KeyCombo
    {
        /// <summary>
        /// Order is kept for Serialize and ToString, but Equals and GetHashCode ignore order.
        /// </summary>
        private readonly IEnumerable<Key> _keys;

        /// <summary>
        /// Both counts are fixed at construction; the keys are enumerated once here.
        /// </summary>
        private readonly int _countMod;
        private readonly int _countOthers;

        /// <summary>
        /// Constructs an empty key combination.
        /// </summary>
        public KeyCombo() : this(new Key[0])
        {
        }

        /// <summary>
        /// Constructs the structure for an ordered set of keys.
        /// </summary>
        /// <param name="keys">The keys.</param>
        public KeyCombo(IEnumerable<Key> keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException(nameof(keys));
            }

            // The sequence is stored, not copied, and it is enumerated again by Equals, ToString
            // and Serialize.
            this._keys = keys;
            this._countMod = 0;
            this._countOthers = 0;
            foreach (var k in keys)
            {
                if (IsModifier(k))
                {
                    ++this._countMod;
                }
                else
                {
                    ++this._countOthers;
                }
            }
        }

        /// <summary>
        /// The total number of keys.
        /// </summary>
        public int Count => this._countMod + this._countOthers;

        /// <summary>
        /// The total number of modifier keys.
        /// </summary>
        public int CountModifiers => this._countMod;

        /// <summary>
        /// The total number of non-modifier keys.
        /// </summary>
        public int CountOthers => this._countOthers;

        /// <summary>
        /// Finds out if the key (from <see cref="SharpDX.DirectInput.Key"/>) is a "modifier."
        /// Keys like alt, control, and shift are considered modifiers.
        /// </summary>
        /// <param name="k">The key.</param>
        /// <returns>True if it is a modifier.</returns>
        public static bool IsModifier(Key k)
        {
            switch (k)
            {
                case Key.LeftShift:
                case Key.RightShift:
                case Key.LeftAlt:
                case Key.RightAlt:
                case Key.LeftControl:
                case Key.RightControl:
                case Key.LeftWindowsKey:
                case Key.RightWindowsKey:
                // The Applications (menu) key is counted as a modifier too.
                case Key.Applications:
                    return true;
                default:
                    return false;
            }
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var a = obj as KeyCombo;
            if (a == null)
            {
                return false;
            }

            // This is a set comparison: same count and every key contained. With duplicates,
            // [A,A,B] equals [A,B,B].
            if (this._keys.Count() != a._keys.Count())
            {
                return false;
            }

            foreach (var k in this._keys)
            {
                if (!a._keys.Contains(k))
                {
                    return false;
                }
            }

            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            int code = -2128826103;

            // Each distinct key once, in key order, as Equals compares: equal combos hash alike.
            foreach (var k in this._keys.Distinct().OrderBy(x => x))
            {
                code = code * 16781957 + (int)k;
            }

            return code;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Modifiers come first, then other keys, each group in stored order and
            // space-separated.
            var sb = new StringBuilder();
            var first = true;
            foreach (var k in this._keys)
            {
                if (IsModifier(k))
                {
                    if (!first)
                    {
                        sb.Append(" ");
                    }
                    first = false;
                    sb.Append(KeyToString(k));
                }
            }

            foreach (var k in this._keys)
            {
                if (!IsModifier(k))
                {
                    if (!first)
                    {
                        sb.Append(" ");
                    }
                    first = false;
                    sb.Append(KeyToString(k));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Serializes the structure for easy saving to a configuration file.
        /// </summary>
        /// <returns>The serialized structure.</returns>
        /// <example>
        /// RShift Ctrl M will serializes to: 54,29,50
        /// </example>
        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (var k in this._keys)
            {
                if (!first)
                {
                    sb.Append(",");
                }
                first = false;
                // Each key is written as its numeric DirectInput code.
                sb.Append((int)k);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Deserializes the structure.
        /// </summary>
        /// <param name="id">The serialized structure.</param>
        /// <returns>The deserialized structure, or null if the text is invalid.</returns>
        public static KeyCombo Parse(string id)
        {
            // An empty string is the serialized empty combo. Numbers that are not defined keys are
            // still accepted.
            if (id.Length == 0)
            {
                return new KeyCombo();
            }

            var args = id.Split(',');
            Key[] keys = new Key[args.Length];
            for (int i = 0; i < args.Length; ++i)
            {
                if (int.TryParse(args[i], out int k))
                {
                    keys[i] = (Key)k;
                }
                else
                {
                    return null;
                }
            }

            return new KeyCombo(keys);
        }

        /// <summary>
        /// Converts the key to text.
        /// </summary>
        public static string KeyToString(Key k)
        {
            switch (k)
            {
                case Key.Escape:
                    return "Esc";
                case Key.Minus:
                    return "-";
                case Key.Equals:
                    return "=";
                case Key.Back:
                    return "Backspace";
                case Key.LeftBracket:
                    return "[";
                case Key.RightBracket:
                    return "]";
                case Key.Return:
                    return "Return";
                case Key.LeftControl:
                    return "LCtrl";
                case Key.Semicolon:
                    return ";";
                case Key.Apostrophe:
                    return "'";
                case Key.Grave:
                    return "#";
                case Key.LeftShift:
                    return "LSshift";
                case Key.Backslash:
                    return "\\";
                case Key.Comma:
                    return ",";
                case Key.Period:
                    return ".";
                case Key.Slash:
                    return "/";
                case Key.RightShift:
                    return "RShift";
                case Key.Multiply:
                    return "*";
                case Key.LeftAlt:
                    return "Lalt";
                case Key.Space:
                    return "Spc";
                case Key.Capital:
                    return "Caps";
                case Key.NumberLock:
                    return "Num";
                case Key.ScrollLock:
                    return "Scroll";
                case Key.NumberPad7:
                    return "N7";
                case Key.NumberPad8:
                    return "N8";
                case Key.NumberPad9:
                    return "N9";
                case Key.Subtract:
                    return "N-";
                case Key.NumberPad4:
                    return "N4";
                case Key.NumberPad5:
                    return "N5";
                case Key.NumberPad6:
                    return "N6";
                case Key.Add:
                    return "N+";
                case Key.NumberPad1:
                    return "N1";
                case Key.NumberPad2:
                    return "N2";
                case Key.NumberPad3:
                    return "N3";
                case Key.NumberPad0:
                    return "N0";
                case Key.Decimal:
                    return "N.";
                case Key.NumberPadEquals:
                    return "N=";
                case Key.AT:
                    return "@";
                case Key.Colon:
                    // Both Slash and Divide show "/", so the text is not always unique per key.
                    return ":";
                case Key.Underline:
                    return "_";
                case Key.NumberPadEnter:
                    return "NEnt";
                case Key.RightControl:
                    return "RCtrl";
                case Key.NumberPadComma:
                    return "N,";
                case Key.Divide:
                    return "/";
                case Key.PrintScreen:
                    return "PrtScr";
                case Key.RightAlt:
                    return "RAlt";
                case Key.LeftWindowsKey:
                    return "LWin";
                case Key.RightWindowsKey:
                    return "RWin";
                default:
                    // Unlisted keys use the enum name.
                    return k.ToString();
            }
        }
    }

    /// <summary>
    /// Holds a <see cref="KeyCombo"/>.
    /// </summary>
    public class KeyComboEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs the class.
        /// </summary>
        /// <param name="kc">The key combination argument.</param>
        public KeyComboEventArgs(KeyCombo kc)
        {
            this.KeyCombo = kc;
        }

        /// <summary>
        /// The key combination argument.
        /// </summary>
        public KeyCombo KeyCombo { get; }
    }

    /// <summary>
    /// Holds a <see cref="PenTabletButton"/>.
    /// </summary>
    public class PenTabletButtonEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs the class.
        /// </summary>
        /// <param name="btn">The tablet/stylus button argument.</param>
        public PenTabletButtonEventArgs(PenTabletButton btn)
        {
            this.PenTabletButton = btn;
        }

        /// <summary>
        /// The tablet/stylus button argument.
        /// </summary>
        public PenTabletButton PenTabletButton { get; }
    }
}
