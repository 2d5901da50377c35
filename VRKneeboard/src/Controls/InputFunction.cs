/*
 * Holds the user's list of input bindings, where each entry pairs a keyboard combo, joystick
 * button or POV, or pen tablet button with a ButtonFunction. The list is stored as JSON. Parse
 * reads the three JSON sections into entries, and Serialize writes the entries back under the same
 * three keys. Changes are tracked at two levels: InputFunction sets its own Dirty flag when a
 * dependency property gets a different value, and InputFunctionCollection sets a private flag on
 * any add, remove or reset. IsDirty combines the two levels, and ClearDirty resets both.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using VRKneeboardLib;

namespace VRKneeboard.Controls
{
    /// <summary>
    /// Tie an input to a function
    /// </summary>
    public class InputFunction : DependencyObject
    {
        /// <summary>
        /// Untyped so one property can hold a KeyCombo, JoyBtnPov or PenTabletButton; Serialize
        /// picks the JSON section by the runtime type.
        /// </summary>
        public object Input
        {
            get { return GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public ButtonFunction Function
        {
            get { return (ButtonFunction)GetValue(ButtonFunctionProperty); }
            set { SetValue(ButtonFunctionProperty, value); }
        }

        public static readonly DependencyProperty InputProperty =
            DependencyProperty.Register("Input", typeof(object), typeof(InputFunction), new PropertyMetadata(null));

        public static readonly DependencyProperty ButtonFunctionProperty =
            DependencyProperty.Register("ButtonFunction", typeof(ButtonFunction), typeof(InputFunction), new PropertyMetadata(default(ButtonFunction)));

        /// <summary>
        /// Contains true if the input has changed
        /// </summary>
        public bool Dirty { get; set; }

        public InputFunction()
        {
            // Empty constructor
        }

        /// <summary>
        /// Dirty is cleared last because the two assignments above raise OnPropertyChanged and mark
        /// the new entry dirty.
        /// </summary>
        public InputFunction(object input, ButtonFunction function)
        {
            Input = input;
            Function = function;
            Dirty = false;
        }

        /// <summary>
        /// Runs for every dependency property change on this object, so Input and Function are both
        /// tracked.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // When either side is null, Equals cannot be called on it, so reference inequality
            // decides: null to value sets Dirty true, and null to null sets it false.
            if (e.NewValue == null || e.OldValue == null)
            {
                Dirty = (e.OldValue != e.NewValue);
            }
            else if (!e.NewValue.Equals(e.OldValue))
            {
                Dirty = true;
            }
            base.OnPropertyChanged(e);
        }
    }

    /// <summary>
    /// A collection of input functions
    /// </summary>
    public class InputFunctionCollection : ObservableCollection<InputFunction>
    {
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        public InputFunctionCollection() : base()
        {
            CollectionChanged += InputFunctionCollection_CollectionChanged;
        }

        private bool _dirty = false;

        /// <summary>
        /// True if entries were added, removed or reset since the last ClearDirty, or if any
        /// entry's Input or Function changed.
        /// </summary>
        public bool IsDirty()
        {
            if (_dirty)
            {
                return true;
            }
            foreach(InputFunction inputFunction in this)
            {
                if(inputFunction.Dirty)
                {
                    return true;
                }
            }
            return false;
        }

        public void ClearDirty()
        {
            _dirty = false;
            foreach(InputFunction inputFunction in this)
            {
                inputFunction.Dirty = false;
            }
        }

        /// <summary>
        /// Fires for every collection change type, including Remove, Move and Reset, not only Add.
        /// </summary>
        private void InputFunctionCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _dirty = true;
        }

        /// <summary>
        /// Never throws and never returns null. Bad JSON gives an empty collection, and a bad
        /// single entry is logged and skipped while the rest still load.
        /// </summary>
        public static InputFunctionCollection Parse(string json)
        {
            InputFunctionCollection collection = new InputFunctionCollection();

            try
            {
                // JSON "null" gives null and is handled below; an array or other non-object throws
                // on this cast and lands in the outer catch.
                JObject jSettings = (JObject)JsonConvert.DeserializeObject(json);

                if (null == jSettings)
                {
                    return collection;
                }

                // Keyboards
                if (jSettings.ContainsKey("Keyboard"))
                {
                    JArray jKeyboards = (JArray)jSettings["Keyboard"];
                    // A section that is not an array fails the cast above and goes to the outer
                    // catch, which discards every entry read so far.
                    foreach (JToken j in jKeyboards)
                    {
                        try
                        {
                            JObject jKeyboard = (JObject)j;
                            KeyCombo keyCombo = KeyCombo.Parse((string)jKeyboard["Keys"]);
                            // Function is stored as the enum's integer value; a missing or
                            // non-numeric value throws and is caught below.
                            collection.Add(new InputFunction(keyCombo, (ButtonFunction)((int)jKeyboard["Function"])));
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unable to parse key in InputConfig", ex);
                        }
                    }
                }

                // DirectInput
                if (jSettings.ContainsKey("Sticks"))
                {
                    JArray jSticks = (JArray)jSettings["Sticks"];
                    foreach (JToken j in jSticks)
                    {
                        try
                        {
                            JObject jJoyBtnPov = (JObject)j;
                            JoyBtnPov joyBtnPov = DxInput.Instance.BuildJoyBtn(
                                (string)jJoyBtnPov["Button"]);
                            collection.Add(new InputFunction(joyBtnPov, (ButtonFunction)((int)jJoyBtnPov["Function"])));
                        }
                        catch(Exception ex)
                        {
                            Logger.Error("Unable to parse button in InputConfig", ex);
                        }
                    }
                }

                // Pen tablets
                if (jSettings.ContainsKey("PenTablets"))
                {
                    JArray jPenTabletButtons = (JArray)jSettings["PenTablets"];
                    foreach (JToken j in jPenTabletButtons)
                    {
                        try
                        {
                            JObject jPenTabletButton = (JObject)j;
                            PenTabletButton penTabletButton = PenTabletButton.Parse(
                                (string)jPenTabletButton["Button"]);
                            collection.Add(new InputFunction(penTabletButton, (ButtonFunction)((int)jPenTabletButton["Function"])));
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unable to parse pen tablet button in InputConfig", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to parse InputConfig", ex);
                // Replaces any partly filled collection so a failure never returns half the
                // entries.
                collection = new InputFunctionCollection();
            }
            // Needed because each Add above raised CollectionChanged and set _dirty, and each
            // constructor call marked its entry.
            collection.ClearDirty();
            return collection;
        }

        public string Serialize()
        {
            JArray jKeyboards = new JArray();
            JArray jSticks = new JArray();
            JArray jPenTablets = new JArray();

            // All three keys are always written, even when empty, matching the keys Parse looks
            // for.
            JObject jInputSettings = new JObject
            {
                { "Keyboard", jKeyboards },
                { "Sticks", jSticks },
                { "PenTablets", jPenTablets }
            };

            // The type checks are independent. An entry whose Input is none of the three types, or
            // is null, gets a JObject that is never added, so it is dropped from the output.
            foreach (InputFunction inputFunction in this)
            {
                JObject jInputFunction = new JObject
                {
                    { "Function", (int)inputFunction.Function }
                };
                if (inputFunction.Input is KeyCombo)
                {
                    var keyCombo = inputFunction.Input as KeyCombo;
                    jInputFunction["Keys"] = keyCombo.Serialize();
                    jKeyboards.Add(jInputFunction);
                }

                if (inputFunction.Input is JoyBtnPov)
                {
                    var joyPovButton = inputFunction.Input as JoyBtnPov;
                    jInputFunction["Button"] = joyPovButton.Serialize();
                    jSticks.Add(jInputFunction);
                }

                if (inputFunction.Input is PenTabletButton)
                {
                    var penTabletButton = inputFunction.Input as PenTabletButton;
                    jInputFunction["Button"] = penTabletButton.Serialize();
                    jPenTablets.Add(jInputFunction);
                }
            }
            return JsonConvert.SerializeObject(jInputSettings);
        }
    }
}
