using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenTK;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using VRKneeboardLib;

namespace VRKneeboard
{
	/// <summary>
	/// A settings profile held as a JSON object, so every setting is a top-level key and the file
	/// on disk is exactly ToString() of this object. The static part keeps the list of saved
	/// profile names in step with the profile folder.
	/// </summary>
	public class VrkProfile : JObject
	{
		private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


		private static readonly string ProfilesPath = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "VRK"), "Profiles");
		public static readonly string DefaultProfileName = "Default";
		public static ObservableCollection<string> Profiles { get; } = new ObservableCollection<string>();

		/// <summary>
		/// Creates the profile folder, fills Profiles from the files already in it, and only then
		/// turns on the watcher. Events that arrive after EnableRaisingEvents keep the list
		/// current. A failure to create the folder is only logged, so the watcher setup and
		/// GetFiles below will then throw from the type initializer.
		/// </summary>
		static VrkProfile()
		{
			try
			{
				if (!Directory.Exists(ProfilesPath))
				{
					Directory.CreateDirectory(ProfilesPath);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			// Only file-name changes to *.vrkprof files are watched. Edits to a profile's contents
			// raise no event here, because the list holds names only.
			var profilesWatcher = new FileSystemWatcher()
			{
				Path = ProfilesPath,
				NotifyFilter = NotifyFilters.FileName,
				Filter = "*.vrkprof",
			};

			profilesWatcher.Created += ProfileWatcher_Created;
			profilesWatcher.Deleted += ProfileWatcher_Deleted;
			profilesWatcher.Renamed += ProfileWatcher_Renamed;

			// Only *.vrkprof files are listed, each as a profile name without its extension.
			foreach (var f in Directory.GetFiles(ProfilesPath, "*.vrkprof"))
			{
				Profiles.Add(System.IO.Path.GetFileNameWithoutExtension(f));
			}

			// Turning events on after the initial scan keeps a file that is created while the scan
			// runs from being added twice.
			profilesWatcher.EnableRaisingEvents = true;
		}

		/// <summary>
		/// Watcher events come in on a worker thread. The collection is changed through the WPF
		/// dispatcher so that UI bindings to Profiles see changes on the UI thread. Remove and Add
		/// run as one dispatched step, so the rename is never seen half done.
		/// </summary>
		private static void ProfileWatcher_Renamed(object sender, RenamedEventArgs e)
		{
			var oldName = System.IO.Path.GetFileNameWithoutExtension(e.OldName);
			var newName = System.IO.Path.GetFileNameWithoutExtension(e.Name);
			Application.Current.Dispatcher.Invoke(() =>
			{
				Profiles.Remove(oldName);
				Profiles.Add(newName);
			});
		}

		/// <summary>
		/// A name that is not in the list is ignored by Remove.
		/// </summary>
		private static void ProfileWatcher_Deleted(object sender, FileSystemEventArgs e)
		{
			var oldName = System.IO.Path.GetFileNameWithoutExtension(e.Name);
			Application.Current.Dispatcher.Invoke(() =>
			{
				Profiles.Remove(oldName);
			});
		}

		/// <summary>
		/// Add does not check for duplicates, so a name already in the list is added again.
		/// </summary>
		private static void ProfileWatcher_Created(object sender, FileSystemEventArgs e)
		{
			var newName = System.IO.Path.GetFileNameWithoutExtension(e.Name);
			Application.Current.Dispatcher.Invoke(() =>
			{
				Profiles.Add(newName);
			});
		}

		/// <summary>
		/// The comparison ignores case and trims the stored names but not the argument, so "
		/// Default" with a leading space never matches. A null argument throws.
		/// </summary>
		public static bool ProfileExists(string profileName)
		{
			foreach (var pn in Profiles)
			{
				if (pn.Trim().ToLower().Equals(profileName.ToLower()))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// This only rejects characters that are invalid in a file name. Empty or whitespace names
		/// pass, and a null argument throws.
		/// </summary>
		public static bool IsNameValid(string profileName)
		{
			return profileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
		}

		/// <summary>
		/// Dirty becomes true on any property change raised by the JObject, or when
		/// CheckAndCompleteObject had to add or upgrade keys. Save clears it.
		/// </summary>
		public bool Dirty { get; private set; }

		/// <summary>
		/// Guards Dirty between change notifications and Save, which may run on different threads.
		/// </summary>
		private readonly object _dirtyLock = new object();

		/// <summary>
		/// Dirty is cleared after the defaults are filled, so a brand-new profile counts as
		/// unchanged. The handler is attached last so the fill-in itself raises no dirty
		/// notifications.
		/// </summary>
		public VrkProfile() : base()
		{
			CheckAndCompleteObject();
			Dirty = false;

			PropertyChanged += VrkProfile_PropertyChanged;
		}

		/// <summary>
		/// Copies the other profile through the JObject copy constructor. The copy starts with its
		/// own Dirty state and lock.
		/// </summary>
		public VrkProfile(VrkProfile other) : this((JObject) other) { }

		/// <summary>
		/// Here Dirty is cleared before CheckAndCompleteObject, which is the opposite order to the
		/// default constructor. A loaded file that lacked keys or needed an upgrade therefore stays
		/// Dirty, so the caller can tell it should be saved again.
		/// </summary>
		private VrkProfile(JObject obj) : base(obj)
		{
			Dirty = false;
			CheckAndCompleteObject();
			PropertyChanged += VrkProfile_PropertyChanged;
		}

		private void VrkProfile_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			lock (_dirtyLock)
			{
				Dirty = true;
			}
		}

		/// <summary>
		/// Returns null when the name is null or no such file exists. Surrounding whitespace in the
		/// name is trimmed. A file that is not a JSON object makes the cast throw, and a read or
		/// parse error is not caught here.
		/// </summary>
		public static VrkProfile FromFile(string profileName)
		{
			if (profileName == null)
			{
				return null;
			}

			var fullPath = System.IO.Path.Combine(ProfilesPath, profileName.Trim() + ".vrkprof");
			if (File.Exists(fullPath))
			{
				var str = File.ReadAllText(fullPath);
				return new VrkProfile((JObject)JsonConvert.DeserializeObject(str));
			}

			return null;
		}

		/// <summary>
		/// Null when no "Default.vrkprof" exists yet.
		/// </summary>
		public static VrkProfile GetDefaultProfile()
		{
			return FromFile(DefaultProfileName);
		}

		/// <summary>
		/// Pitch turns about X, yaw about Y and roll about Z (radians), applied roll first. OpenTK
		/// 2.0.0's Quaternion.FromEulerAngles turns its arguments about Z, Y and X instead.
		/// </summary>
		public static Quaternion FromPitchYawRoll(float pitch, float yaw, float roll)
		{
			return Quaternion.FromAxisAngle(Vector3.UnitX, pitch) * Quaternion.FromAxisAngle(Vector3.UnitY, yaw) * Quaternion.FromAxisAngle(Vector3.UnitZ, roll);
		}

		/// <summary>
		/// Returns false without writing when the name is null or holds invalid file-name
		/// characters. Any existing file of that name is overwritten. Missing keys are filled
		/// first, so every saved file is complete. I/O errors propagate and leave Dirty unchanged.
		/// </summary>
		public bool Save(string profileName)
		{

			lock (_dirtyLock)
			{
				if (profileName == null)
				{
					return false;
				}

				if (!IsNameValid(profileName)) { return false; }

				var fullPath = System.IO.Path.Combine(ProfilesPath, profileName.Trim() + ".vrkprof");

				CheckAndCompleteObject();

				// ToString() gives the indented JSON of the whole object, including any keys this
				// class does not know about.
				File.WriteAllText(fullPath, ToString());

				Dirty = false;

				return true;
			}
		}

		public bool SaveDefaultProfile()
		{
			return Save(DefaultProfileName);
		}

		/// <summary>
		/// Adds every missing setting with its default and upgrades older formats. It only adds
		/// keys that are absent and never overwrites values that are present, except for the
		/// SuperSampling rescale and the removal of old stylus button keys. It runs on
		/// construction, on load and before each save.
		/// </summary>
		private void CheckAndCompleteObject()
		{
			// The version key is only written when absent, so an older file keeps its stored
			// version string.
			if (!ContainsKey(ProfileVersionKey))
			{
				this[ProfileVersionKey] = CurProfileVersion;
			}

			//Checks for older...

			if (!ContainsKey(VR_RotXKey) && !ContainsKey(VR_RotYKey) &&
				!ContainsKey(VR_RotZKey) && !ContainsKey(VR_RotWKey) && ContainsKey("VR_Roll") && ContainsKey("VR_Pitch") && ContainsKey("VR_Yaw"))
			{
				//We copy from those values!
				var q = FromPitchYawRoll((float) (-(float) this["VR_Pitch"] * Math.PI / 180), (float) (-(float) this["VR_Yaw"] * Math.PI / 180), (float) (-(float)this["VR_Roll"] * Math.PI / 180));
				// The legacy Euler angles are converted before the default rotation step below. If
				// the order were reversed, the defaults would fill the quaternion keys and this
				// migration would never run. Angles are in degrees and are negated before the
				// conversion to radians, passed as (pitch, yaw, roll). For example, pitch 90
				// becomes -π/2 rad. The old VR_Roll/VR_Pitch/VR_Yaw keys are left in place.
				this[VR_RotXKey] = q.X;
				this[VR_RotYKey] = q.Y;
				this[VR_RotZKey] = q.Z;
				this[VR_RotWKey] = q.W;
				Dirty = true;
			}

			// The rotation is treated as one unit. If any of the four components is missing, all
			// four are replaced with the default orientation, -70° and -10° in the first two Euler
			// arguments.
			if (!ContainsKey(VR_RotXKey) || !ContainsKey(VR_RotYKey) || !ContainsKey(VR_RotZKey) || !ContainsKey(VR_RotWKey))
			{
				var q = FromPitchYawRoll(-70 / 180f * (float)Math.PI, -10 / 180f * (float)Math.PI, 0);
				this[VR_RotXKey] = q.X;
				this[VR_RotYKey] = q.Y;
				this[VR_RotZKey] = q.Z;
				this[VR_RotWKey] = q.W;
				Dirty = true;
			}


			if (!ContainsKey(VR_PxKey))
			{
				// The first panel sits at +0.15 on X by default. The second panel mirrors it at
				// -0.15.
				this[VR_PxKey] = 0.15;
				Dirty = true;
				Dirty = true;
			}
			if (!ContainsKey(VR_PyKey))
			{
				this[VR_PyKey] = -0.6;
				Dirty = true;
			}
			if (!ContainsKey(VR_PzKey))
			{
				this[VR_PzKey] = -0.25;
				Dirty = true;
			}
			if (!ContainsKey(VR_DefaultWidthKey))
			{
				this[VR_DefaultWidthKey] = 0.15;
				Dirty = true;
			}
			if (!ContainsKey(VR_DefaultAlphaKey))
			{
				this[VR_DefaultAlphaKey] = 0.3;
				Dirty = true;
			}
			if (!ContainsKey(VR_FocusedWidthKey))
			{
				this[VR_FocusedWidthKey] = 0.3;
				Dirty = true;
			}
			if (!ContainsKey(VR_FocusedAlphaKey))
			{
				this[VR_FocusedAlphaKey] = 1;
				Dirty = true;
			}
			if (!ContainsKey(VR_HQKey))
			{
				// A boolean default is stored as a JSON boolean, matching the (bool) casts in the
				// properties.
				this[VR_HQKey] = true;
				Dirty = true;
			}
			if (!ContainsKey(VR_FocusDelayKey))
			{
				this[VR_FocusDelayKey] = 0.6;
				Dirty = true;
			}
			if (!ContainsKey(CursorSizeKey))
			{
				this[CursorSizeKey] = 16;
				Dirty = true;
			}
			if (!ContainsKey(CursorUnfocusedSizeKey))
			{
				this[CursorUnfocusedSizeKey] = 32;
				Dirty = true;
			}
			if (!ContainsKey(WinTab_RelativeButtonsKey))
			{
				this[WinTab_RelativeButtonsKey] = false;
				Dirty = true;
			}

			// An imported legacy UcLogicRotation value is carried over when present. Otherwise the
			// rotation is 90. The old key itself is not removed.
			if (!ContainsKey(Tablet_RotationKey))
			{
				if(ContainsKey("UcLogicRotation"))
				{
					this[Tablet_RotationKey] = this["UcLogicRotation"];
					Dirty = true;
				}
				else
				{
					this[Tablet_RotationKey] = (int)TabletRotation.ROT_90;
					Dirty = true;
				}
			}

			if (!ContainsKey(Tablet_Rotation2Key))
			{
				this[Tablet_Rotation2Key] = (int)TabletRotation.ROT_90;
				Dirty = true;
			}

			if (!ContainsKey(TabsLocationKey))
			{
				this[TabsLocationKey] = (int)Dock.Left;
				Dirty = true;
			}
			if (!ContainsKey(BookmarksLocationKey))
			{
				this[BookmarksLocationKey] = (int)Dock.Bottom;
				Dirty = true;
			}

			if (!ContainsKey(DCS_UserDirKey))
			{
				this[DCS_UserDirKey] = "";
				Dirty = true;
			}

			if (!ContainsKey(DCS_UserDirAltKey))
			{
				this[DCS_UserDirAltKey] = "";
				Dirty = true;
			}

			if (!ContainsKey(DCS_AutoloadMizKey))
			{
				this[DCS_AutoloadMizKey] = false;
				Dirty = true;
			}
			if (!ContainsKey(DCS_AutoloadPrefixKey))
			{
				this[DCS_AutoloadPrefixKey] = "DCS";
				Dirty = true;
			}
			if (!ContainsKey(DCS_BriefingFontKey))
			{
				this[DCS_BriefingFontKey] = 15;
				Dirty = true;
			}
			if (!ContainsKey(DCS_DefaultCoalitionKey))
			{
				this[DCS_DefaultCoalitionKey] = (int)DCS.Coalition.Blue;
				Dirty = true;
			}
			if (!ContainsKey(ReopenLastKey))
			{
				this[ReopenLastKey] = false;
				Dirty = true;
			}
			if (!ContainsKey(ReopenKeepStrokesKey))
			{
				this[ReopenKeepStrokesKey] = false;
				Dirty = true;
			}
			// SuperSampling is stored in tenths, so 20 means 2.0x. A value below 10 is taken as an
			// old whole-number ratio and multiplied by 10: 2 becomes 20. Any value of 10 or more
			// is kept as is. This rescale does not set Dirty.
			if (!ContainsKey(SuperSamplingKey))
			{
				this[SuperSamplingKey] = (int)SuperSamplingRatio.SS2X;
				Dirty = true;
			}
			else
			{
				// The cast throws if the stored value is not an integer JSON token.
				if ((int)this[SuperSamplingKey] < 10)
				{
					this[SuperSamplingKey] = ((int)this[SuperSamplingKey] * 10);
				}
			}

			if (!ContainsKey(DCS_AutoHeaderColorKey))
			{
				// Colors are stored as "#AARRGGBB" strings. This default is fully opaque.
				this[DCS_AutoHeaderColorKey] = "#FF0000FF";
				Dirty = true;
			}

			if (!ContainsKey(InputConfigKey))
			{
				// InputConfig is JSON text stored as a string value, not as a nested object. The
				// stylus upgrade further down parses it, so this default must come before that
				// step.
				this[InputConfigKey] = "{\"Keyboard\" : [], \"Sticks\" : [], \"PenTablets\" : []}";
				Dirty = true;
			}

			if (!ContainsKey(VR_BrightnessKey))
			{
				this[VR_BrightnessKey] = 1;
				Dirty = true;
			}
			if (!ContainsKey(VR_DefaultFocusFactorWKey))
			{
				this[VR_DefaultFocusFactorWKey] = 1;
				Dirty = true;
			}
			if (!ContainsKey(VR_DefaultFocusFactorHKey))
			{
				this[VR_DefaultFocusFactorHKey] = 1;
				Dirty = true;
			}
			if (!ContainsKey(VR_FocusedFocusFactorWKey))
			{
				this[VR_FocusedFocusFactorWKey] = 1;
				Dirty = true;
			}
			if (!ContainsKey(VR_FocusedFocusFactorHKey))
			{
				this[VR_FocusedFocusFactorHKey] = 1;
				Dirty = true;
			}

			if (!ContainsKey(Stroke1_ColorKey))
			{
				this[Stroke1_ColorKey] = "#FF000000";
				Dirty = true;
			}

			if (!ContainsKey(Stroke1_SizeKey))
			{
				this[Stroke1_SizeKey] = 2;
				Dirty = true;
			}

			if (!ContainsKey(Stroke2_ColorKey))
			{
				this[Stroke2_ColorKey] = "#FF0000FF";
				Dirty = true;
			}

			if (!ContainsKey(Stroke2_SizeKey))
			{
				this[Stroke2_SizeKey] = 2;
				Dirty = true;
			}

			if (!ContainsKey(Stroke3_ColorKey))
			{
				// Presets 3 and 4 use alpha 0x40 and larger sizes than presets 1 and 2, so they
				// draw translucent strokes.
				this[Stroke3_ColorKey] = "#40FF0000";
				Dirty = true;
			}

			if (!ContainsKey(Stroke3_SizeKey))
			{
				this[Stroke3_SizeKey] = 7;
				Dirty = true;
			}

			if (!ContainsKey(Stroke4_ColorKey))
			{
				this[Stroke4_ColorKey] = "#40FFFF00";
				Dirty = true;
			}

			if (!ContainsKey(Stroke4_SizeKey))
			{
				this[Stroke4_SizeKey] = 9;
				Dirty = true;
			}

			if (!ContainsKey(VR_ModeKey))
			{
				this[VR_ModeKey] = (int)VRMode.SteamVR;
				Dirty = true;
			}

			if (!ContainsKey(VR_SwitchModeKey))
			{
				this[VR_SwitchModeKey] = (int)VrSwitchMode.AUTO_CLOSER;
				Dirty = true;
			}

			if (!ContainsKey(Pen_InvertDrawGestureKey))
			{
				this[Pen_InvertDrawGestureKey] = false;
				Dirty = true;
			}

			if (!ContainsKey(OVR_ExeKey))
			{
				this[OVR_ExeKey] = "";
				Dirty = true;
			}

			if (!ContainsKey(OVR_ExeArgsKey))
			{
				this[OVR_ExeArgsKey] = "";
				Dirty = true;
			}

			if (!ContainsKey(OVR_3DApiKey))
			{
				this[OVR_3DApiKey] = (int)Api3D.DX11;
				Dirty = true;
			}

			if (!ContainsKey(OVR_HandsEnabledKey))
			{
				this[OVR_HandsEnabledKey] = false;
				Dirty = true;
			}

			if(!ContainsKey(OVR_KeepDepthKey))
			{
				this[OVR_KeepDepthKey] = false;
				Dirty = true;
			}

			if (!ContainsKey(DefaultLayoutKey))
			{
				this[DefaultLayoutKey] = "";
				Dirty = true;
			}

			// The second panel is handled the same way as the first: legacy
			// VR_Roll2/VR_Pitch2/VR_Yaw2 are converted first, then any incomplete quaternion is
			// replaced.
			if (!ContainsKey(VR_RotX2Key) && !ContainsKey(VR_RotY2Key) &&
				!ContainsKey(VR_RotZ2Key) && !ContainsKey(VR_RotW2Key) && ContainsKey("VR_Roll2") && ContainsKey("VR_Pitch2") && ContainsKey("VR_Yaw2"))
			{
				//We copy from those values!
				var q = FromPitchYawRoll((float)(-(float)this["VR_Pitch2"] * Math.PI / 180), (float)(-(float)this["VR_Yaw2"] * Math.PI / 180), (float)(-(float)this["VR_Roll2"] * Math.PI / 180));
				this[VR_RotX2Key] = q.X;
				this[VR_RotY2Key] = q.Y;
				this[VR_RotZ2Key] = q.Z;
				this[VR_RotW2Key] = q.W;
				Dirty = true;
			}

			if (!ContainsKey(VR_RotX2Key) || !ContainsKey(VR_RotY2Key) || !ContainsKey(VR_RotZ2Key) || !ContainsKey(VR_RotW2Key))
			{
				// The default for the second panel uses +10° where the first panel uses -10°, so
				// the two panels are mirrored.
				var q = FromPitchYawRoll(-70 / 180f * (float)Math.PI, 10 / 180f * (float)Math.PI, 0);
				this[VR_RotX2Key] = q.X;
				this[VR_RotY2Key] = q.Y;
				this[VR_RotZ2Key] = q.Z;
				this[VR_RotW2Key] = q.W;
				Dirty = true;
			}

			if (!ContainsKey(VR_Px2Key))
			{
				this[VR_Px2Key] = -0.15;
				Dirty = true;
			}
			if (!ContainsKey(VR_Py2Key))
			{
				this[VR_Py2Key] = -0.6;
				Dirty = true;
			}
			if (!ContainsKey(VR_Pz2Key))
			{
				this[VR_Pz2Key] = -0.25;
				Dirty = true;
			}
			if (!ContainsKey(VR_DefaultWidth2Key))
			{
				this[VR_DefaultWidth2Key] = 0.15;
				Dirty = true;
			}
			if (!ContainsKey(VR_DefaultAlpha2Key))
			{
				this[VR_DefaultAlpha2Key] = 0.3;
				Dirty = true;
			}
			if (!ContainsKey(VR_FocusedWidth2Key))
			{
				this[VR_FocusedWidth2Key] = 0.3;
				Dirty = true;
			}
			if (!ContainsKey(VR_FocusedAlpha2Key))
			{
				this[VR_FocusedAlpha2Key] = 1;
				Dirty = true;
			}

			if (!ContainsKey(TabsLocation2Key))
			{
				// Tabs of the second kneeboard default to location 2, while the first uses 0.
				this[TabsLocation2Key] = (int)Dock.Right;
				Dirty = true;
			}

			if (!ContainsKey(BookmarksLocation2Key))
			{
				this[BookmarksLocation2Key] = (int)Dock.Bottom;
				Dirty = true;
			}

			if (!ContainsKey(DCS_ExeArgsForceVRKey))
			{
				this[DCS_ExeArgsForceVRKey] = false;
				Dirty = true;
			}

			if (!ContainsKey(DCS_ScratchpadKey))
			{
				this[DCS_ScratchpadKey] = false;
				Dirty = true;
			}

			if (!ContainsKey(DCS_ScratchpadAltKey))
			{
				this[DCS_ScratchpadAltKey] = false;
				Dirty = true;
			}

			if (!ContainsKey(Ink_FitToCurveKey))
			{
				this[Ink_FitToCurveKey] = true;
				Dirty = true;
			}

			if (!ContainsKey(Hand_OxKey))
			{
				this[Hand_OxKey] = 0;
				Dirty = true;
			}

			if (!ContainsKey(Hand_OyKey))
			{
				this[Hand_OyKey] = 0;
				Dirty = true;
			}

			if (!ContainsKey(Hand_OzKey))
			{
				this[Hand_OzKey] = 0;
				Dirty = true;
			}

			if(!ContainsKey(KB1_TabletKey))
			{
				this[KB1_TabletKey] = "";
				Dirty = true;
			}

			if(!ContainsKey(KB2_TabletKey))
			{
				this[KB2_TabletKey] = "";
				Dirty = true;
			}

			// Upgrade of the old per-button stylus keys into InputConfig's "PenTablets" array.
			// Every binding is assigned to the first tablet reported by VrkTabletManager. With no
			// tablet connected this throws ProfileUpgradeException out of the constructor or Save.
			// In that case nothing is removed, so the upgrade is tried again next time.
			if(new[] { "StylusBtn1Function", "StylusBtn2Function", "ExtBtn0Function", "ExtBtn1Function", "ExtBtn2Function",
				"ExtBtn3Function", "ExtBtn4Function", "ExtBtn5Function", "ExtBtn6Function", "ExtBtn7Function" }.Any(ContainsKey))
			{
				// UPGRADE FROM OLD...
				var inpConf = (JObject)JsonConvert.DeserializeObject(InputConfig);

				// A "PenTablets" entry that is not a JSON array becomes null through the as cast.
				JArray penTabBindings;
				if (inpConf.ContainsKey("PenTablets"))
				{
					penTabBindings = inpConf["PenTablets"] as JArray;
				}
				else
				{
					penTabBindings = new JArray();
					inpConf["PenTablets"] = penTabBindings;
				}

				var tablets = VrkTabletManager.GetTablets();
				if (tablets.Length == 0) {
					throw new ProfileUpgradeException("No tablet connected");
				}
				// Only the first tablet is used, so with several tablets connected the result
				// depends on the order GetTablets returns them in.
				string tidstr = tablets[0].TabletId;

				// An old key is removed only if its binding was stored or was 0 (disabled). If a
				// binding fails, its key stays and the whole upgrade runs again on the next call,
				// where a key removed before reads as 0.
				// Button numbers follow the key names: stylus buttons 1–2 with isTablet false, and
				// tablet buttons 0–7 with isTablet true.
				if(AddPenTabletJObject(penTabBindings, tidstr, 1, false, ((int?)this["StylusBtn1Function"] ?? 0)))
				{
					Remove("StylusBtn1Function");
				}

				if(AddPenTabletJObject(penTabBindings, tidstr, 2, false, ((int?)this["StylusBtn2Function"] ?? 0)))
				{
					Remove("StylusBtn2Function");
				}

				if(AddPenTabletJObject(penTabBindings, tidstr, 0, true, ((int?)this["ExtBtn0Function"] ?? 0)))
				{
					Remove("ExtBtn0Function");
				}

				if(AddPenTabletJObject(penTabBindings, tidstr, 1, true, ((int?)this["ExtBtn1Function"] ?? 0)))
				{
					Remove("ExtBtn1Function");
				}

				if(AddPenTabletJObject(penTabBindings, tidstr, 2, true, ((int?)this["ExtBtn2Function"] ?? 0)))
				{
					Remove("ExtBtn2Function");
				}

				if(AddPenTabletJObject(penTabBindings, tidstr, 3, true, ((int?)this["ExtBtn3Function"] ?? 0)))
				{
					Remove("ExtBtn3Function");
				}

				if(AddPenTabletJObject(penTabBindings, tidstr, 4, true, ((int?)this["ExtBtn4Function"] ?? 0)))
				{
					Remove("ExtBtn4Function");
				}

				if(AddPenTabletJObject(penTabBindings, tidstr, 5, true, ((int?)this["ExtBtn5Function"] ?? 0)))
				{
					Remove("ExtBtn5Function");
				}
				if(AddPenTabletJObject(penTabBindings, tidstr, 6, true, ((int?)this["ExtBtn6Function"] ?? 0)))
				{
					Remove("ExtBtn6Function");
				}
				if(AddPenTabletJObject(penTabBindings, tidstr, 7, true, ((int?)this["ExtBtn7Function"] ?? 0)))
				{
					Remove("ExtBtn7Function");
				}

				// The modified array is written back as JSON text, since InputConfig is stored as
				// a string.
				InputConfig = inpConf.ToString();
				Dirty = true;
			}

			if(!ContainsKey(OVR_AutostartExeKey))
			{
				this[OVR_AutostartExeKey] = true;
				Dirty = true;
			}

			if(!ContainsKey(TextFontKey))
			{
				this[TextFontKey] = 15;
				Dirty = true;
			}

			if(!ContainsKey(ToolbarOnTopKey))
			{
				this[ToolbarOnTopKey] = false;
				Dirty = true;
			}

			if(!ContainsKey(Kneeboard2VisibleKey))
			{
				this[Kneeboard2VisibleKey] = true;
				Dirty = true;
			}

			if(!ContainsKey(PageCacheSizeKey))
			{
				this[PageCacheSizeKey] = 20;
				Dirty = true;
			}

			if(!ContainsKey(ProtectDeleteWithEraseKey))
			{
				this[ProtectDeleteWithEraseKey] = false;
				Dirty = true;
			}

		}

		/// <summary>
		/// Appends one {"Button", "Function"} binding to the array. Returns true when the binding
		/// was added, or when fun is 0 because there is nothing to store. Returns false, after
		/// logging, when building or serializing the button fails, so the caller keeps the old key.
		/// </summary>
		private bool AddPenTabletJObject(JArray cont, string tid, int btn, bool isTablet, int fun)
		{
			if (fun == 0)
			{
				// 0 is disabled... storing that in the profile is pointless!
				return true;
			}

			try
			{
				cont.Add(new JObject
				{
					{ "Button", new PenTabletButton(tid, btn, isTablet).Serialize() },
					{"Function", fun }
				});
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns false only for a null or blank name. A profile that does not exist still returns
		/// true. The watcher then removes the name from Profiles; this method does not touch the
		/// list itself.
		/// </summary>
		public static bool DeleteProfile(string name)
		{
			if (name == null || name.Trim().Length == 0)
			{
				return false;
			}

			var fullPath = System.IO.Path.Combine(ProfilesPath, name.Trim() + ".vrkprof");
			if (File.Exists(fullPath))
			{
				File.Delete(fullPath);
			}

			return true;
		}

		private static long GetVerHash(string ver)
		{
			try
			{
				var parts = ver.Split('.');
				if (parts.Count() != 4)
				{
					return 0;
				}

				var ints = new int[4];
				for (var i = 0; i < 4; i++)
				{
					ints[i] = int.Parse(parts[i]);
				}

				return ((ints[0] & 0xFFL) << 24) | ((ints[1] & 0xFFL) << 16) | ((ints[2] & 0xFFL) << 8) | (ints[3] & 0xFFL);
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			return 0;
		}

		/// <summary>
		/// Each Import* helper copies a value from the legacy settings only when the key exists and
		/// parses. Otherwise the default already in the profile stays. outfield lets the value be
		/// stored under a different key, as with UcLogicRotation.
		/// </summary>
		private static void ImportInt(VrkProfile prof, Dictionary<string, string> vals, string field, string outfield = null)
		{
			if (vals == null || !vals.ContainsKey(field))
			{
				return;
			}

			if (int.TryParse(vals[field], out int v))
			{
				if (outfield != null)
				{
					prof[outfield] = v;
				}
				else
				{
					prof[field] = v;
				}
			}
		}

		private static void ImportFloat(VrkProfile prof, Dictionary<string, string> vals, string field)
		{
			if (vals == null || !vals.ContainsKey(field))
			{
				return;
			}

			// float.TryParse uses the current culture here, so the decimal separator must match
			// that culture.
			if (float.TryParse(vals[field], out float v))
			{
				prof[field] = v;
			}
		}

		private static void ImportBool(VrkProfile prof, Dictionary<string, string> vals, string field)
		{
			if (vals == null || !vals.ContainsKey(field))
			{
				return;
			}

			if (bool.TryParse(vals[field], out bool v))
			{
				prof[field] = v;
			}
		}

		/// <summary>
		/// Builds a profile from the legacy user.config of the app. Without the app-data folder it
		/// returns a profile holding only defaults. Every key that is missing or fails to parse
		/// also keeps its default.
		/// </summary>
		public static VrkProfile FromConfig()
		{
			var appDataDir = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData"), "Local"), "VRKneeboard");

			if (!Directory.Exists(appDataDir))
			{
				return new VrkProfile();    //Default profile...
			}

			Dictionary<string, string> confVals = new Dictionary<string, string>();

			foreach(var d in Directory.GetDirectories(appDataDir))
			{
				// Only the first folder whose name starts with the strong-name prefix and holds a
				// readable version subfolder is used. The break below stops the search after it.
				if (System.IO.Path.GetFileName(d).StartsWith("VRKneeboard.exe_StrongName_"))
				{
					string bestVerDir = null;
					long bestVerHash = 0;
					// The subfolder with the highest packed version wins. Folders whose names are
					// not four-part versions score 0 and are skipped.
					foreach (var d2 in Directory.GetDirectories(d))
					{
						var hash = GetVerHash(System.IO.Path.GetFileName(d2));
						if (hash > bestVerHash)
						{
							bestVerDir = d2;
							bestVerHash = hash;
						}
					}

					if (bestVerDir != null)
					{
						// The reader is a small state machine. A text node is taken as a value
						// only when it directly follows a value element. The setting element's
						// name attribute supplies the key, so a later duplicate name overwrites an
						// earlier one.
						using var confReader = XmlReader.Create(System.IO.Path.Combine(bestVerDir, "user.config"));
						string curF = null;
						bool hasVal = true;

						while (confReader.Read())
						{
							if (confReader.NodeType == XmlNodeType.Element)
							{
								// Any element resets hasVal, so text inside other elements is
								// ignored.
								hasVal = false;
								if (confReader.Name.Equals("setting"))
								{
									curF = confReader.GetAttribute("name");
								}
								else if (confReader.Name.Equals("value"))
								{
									hasVal = true;
								}


							}
							else if (confReader.NodeType == XmlNodeType.Text && hasVal)
							{
								confVals[curF] = confReader.Value;
								hasVal = false;
								continue;
							}
						}


						break;  //We found the correct version file
					}
				}
			}



			// The profile is built with its defaults first and then overwritten with the imported
			// values. VR_Roll/Pitch/Yaw arrive after the constructor has already set the default
			// rotation, so that rotation is dropped for the Euler migration to replace it.
			var prof = new VrkProfile();

			ImportFloat(prof, confVals, "NotesScaleX");
			ImportFloat(prof, confVals, "NotesScaleY");
			ImportFloat(prof, confVals, "VR_Roll");
			ImportFloat(prof, confVals, "VR_Pitch");
			ImportFloat(prof, confVals, "VR_Yaw");
			if (prof.ContainsKey("VR_Roll") && prof.ContainsKey("VR_Pitch") && prof.ContainsKey("VR_Yaw"))
			{
				prof.Remove(VR_RotXKey);
				prof.Remove(VR_RotYKey);
				prof.Remove(VR_RotZKey);
				prof.Remove(VR_RotWKey);
				prof.CheckAndCompleteObject();
			}
			ImportFloat(prof, confVals, "VR_Px");
			ImportFloat(prof, confVals, "VR_Py");
			ImportFloat(prof, confVals, "VR_Pz");
			ImportFloat(prof, confVals, "VR_DefaultWidth");
			ImportFloat(prof, confVals, "VR_DefaultAlpha");
			ImportFloat(prof, confVals, "VR_FocusedWidth");
			ImportFloat(prof, confVals, "VR_FocusedAlpha");
			ImportBool(prof, confVals, "VR_HQ");
			ImportBool(prof, confVals, "VR_Enabled");
			ImportFloat(prof, confVals, "VR_FocusDelay");
			ImportBool(prof, confVals, "WinTabEnabled");
			// The old button functions are copied as plain keys, so the stylus upgrade in
			// CheckAndCompleteObject converts them on the next save or load.
			ImportInt(prof, confVals, "StylusBtn1Function");
			ImportInt(prof, confVals, "StylusBtn2Function");
			ImportInt(prof, confVals, "ExtBtn0Function");
			ImportInt(prof, confVals, "ExtBtn1Function");
			ImportInt(prof, confVals, "ExtBtn2Function");
			ImportInt(prof, confVals, "ExtBtn3Function");
			ImportInt(prof, confVals, "CursorUnfocusedSize");
			ImportBool(prof, confVals, "WinTab_RelativeButtons");
			ImportInt(prof, confVals, "ExtBtn4Function");
			ImportInt(prof, confVals, "ExtBtn5Function");
			ImportInt(prof, confVals, "ExtBtn6Function");
			ImportInt(prof, confVals, "ExtBtn7Function");
			ImportBool(prof, confVals, "UcLogicEnabled");
			// Stored under the current TabletRotation key rather than the old name.
			ImportInt(prof, confVals, "UcLogicRotation", Tablet_RotationKey);
			ImportInt(prof, confVals, "TabsLocation");
			ImportInt(prof, confVals, "BookmarksLocation");

			// String settings are copied verbatim, with no parsing.
			if (confVals.ContainsKey("DCS_UserDir"))
			{
				prof.DCS_UserDir = confVals["DCS_UserDir"];
			}
			if (confVals.ContainsKey("DCS_UserDirAlt"))
			{
				prof.DCS_UserDirAlt = confVals["DCS_UserDirAlt"];
			}
			ImportBool(prof, confVals, "DCS_AutoloadMiz");
			if (confVals.ContainsKey("DCS_AutoloadPrefix"))
			{
				prof.DCS_AutoloadPrefix = confVals["DCS_AutoloadPrefix"];
			}
			ImportBool(prof, confVals, "ReopenLast");
			ImportBool(prof, confVals, "ReopenKeepStrokes");
			ImportInt(prof, confVals, "SuperSampling");
			if (confVals.ContainsKey("DCS_AutoHeaderColor"))
			{
				// The HTML color is normalized to "#AARRGGBB". For example, "Blue" becomes ARGB
				// 0xFF0000FF and is written as "#FF0000FF". An unparsable value throws out of
				// FromConfig.
				prof.DCS_AutoHeaderColor = string.Format("#{0:X8}", ColorTranslator.FromHtml(confVals["DCS_AutoHeaderColor"]).ToArgb());
			}
			if (confVals.ContainsKey("InputConfig"))
			{
				prof.InputConfig = confVals["InputConfig"];
			}
			ImportFloat(prof, confVals, "VR_Brightness");
			ImportFloat(prof, confVals, "VR_DefaultFocusFactorW");
			ImportFloat(prof, confVals, "VR_DefaultFocusFactorH");
			ImportFloat(prof, confVals, "VR_FocusedFocusFactorW");
			ImportFloat(prof, confVals, "VR_FocusedFocusFactorH");
			if (confVals.ContainsKey("Stroke1_Color"))
			{
				prof.Stroke1_Color = confVals["Stroke1_Color"];
			}
			ImportInt(prof, confVals, "Stroke1_Size");
			if (confVals.ContainsKey("Stroke2_Color"))
			{
				prof.Stroke2_Color = confVals["Stroke2_Color"];
			}
			ImportInt(prof, confVals, "Stroke2_Size");
			if (confVals.ContainsKey("Stroke3_Color"))
			{
				prof.Stroke3_Color = confVals["Stroke3_Color"];
			}
			ImportInt(prof, confVals, "Stroke3_Size");
			if (confVals.ContainsKey("Stroke4_Color"))
			{
				prof.Stroke4_Color = confVals["Stroke4_Color"];
			}
			ImportInt(prof, confVals, "Stroke4_Size");
			ImportInt(prof, confVals, "VR_Mode");
			ImportBool(prof, confVals, "Pen_InvertDrawGesture");


			return prof;
		}




		#region Keys
		/// <summary>
		///		Simply the String "ProfileVersion" reperesenting the Profile version that this Profile has.
		///		Type: <c><see cref="string"/></c>
		/// </summary>
		private static readonly string ProfileVersionKey = "ProfileVersion";

		/// <summary>
		///		Simply the String "VR_RotX" reperesenting the X component of the Quaternion describing the rotation
		///		of the kneeboard panel.
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_RotXKey = "VR_RotX";

		/// <summary>
		///		Simply the String "VR_RotY" reperesenting the Y component of the Quaternion describing the rotation
		///		of the kneeboard panel.
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_RotYKey = "VR_RotY";

		/// <summary>
		///		Simply the String "VR_RotZ" reperesenting the Z component of the Quaternion describing the rotation
		///		of the kneeboard panel.
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_RotZKey = "VR_RotZ";

		/// <summary>
		///		Simply the String "VR_RotW" reperesenting the W component of the Quaternion describing the rotation
		///		of the kneeboard panel.
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_RotWKey = "VR_RotW";


		/// <summary>
		///		Simply the String "VR_Px" reperesenting the X component of the position of the kneeboard panel
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_PxKey = "VR_Px";

		/// <summary>
		///		Simply the String "VR_Py" reperesenting the Y component of the position of the kneeboard panel
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_PyKey = "VR_Py";

		/// <summary>
		///		Simply the String "VR_Pz" reperesenting the Z component of the position of the kneeboard panel
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_PzKey = "VR_Pz";

		/// <summary>
		///		Simply the String "VR_DefaultWidth" reperesenting the width of the kneeboard panel when not focused
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_DefaultWidthKey = "VR_DefaultWidth";

		/// <summary>
		///		Simply the String "VR_DefaultAlpha" reperesenting how much the kneeboard panel shows of the background
		///		when shown when not focused
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_DefaultAlphaKey = "VR_DefaultAlpha";

		/// <summary>
		///		Simply the String "VR_FocusedWidth" reperesenting the width of the kneeboard panel when focused
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_FocusedWidthKey = "VR_FocusedWidth";

		/// <summary>
		///		Simply the String "VR_FocusedAlpha" reperesenting how much the kneeboard panel shows of the background
		///		when shown when focused
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_FocusedAlphaKey = "VR_FocusedAlpha";

		/// <summary>
		///		Simply the String "VR_HQ" reperesenting whether or not to show the pages in higher quality when focused
		///		Type: <c><see cref="bool"/></c>
		/// </summary>
		private static readonly string VR_HQKey = "VR_HQ";

		/// <summary>
		///		Simply the String "VR_FocusDelay" reperesenting the amount of seconds required before the kneeboard panel
		///		becomes focused again after losing focus.
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_FocusDelayKey = "VR_FocusDelay";

		/// <summary>
		///		Simply the String "CursorSize" reperesenting the size of the large/focused cursor
		///		Type: <c><see cref="int"/></c>
		/// </summary>
		private static readonly string CursorSizeKey = "CursorSize";

		/// <summary>
		///		Simply the String "CursorUnfocusedSize" reperesenting the size of the small/unfocused cursor
		///		Type: <c><see cref="int"/></c>
		/// </summary>
		private static readonly string CursorUnfocusedSizeKey = "CursorUnfocusedSize";

		/// <summary>
		/// Simply the String "WinTab_RelativeButtons" representing whether or not the pen tablet cursor functions
		/// as a relative mouse input device, rather than absolute.
		/// Type: <see cref="bool"/>
		/// </summary>
		private static readonly string WinTab_RelativeButtonsKey = "WinTab_RelativeButtons";

		/// <summary>
		/// Simply the String "TabletRotation" representing how many degrees clockwise the pen tablet's orientation is.
		/// </summary>
		private static readonly string Tablet_RotationKey = "TabletRotation";
		/// <summary>
		/// Simply the String "TabletRotation2" representing how many degrees clockwise the second pen tablet's orientation is.
		/// </summary>
		private static readonly string Tablet_Rotation2Key = "TabletRotation2";

		/// <summary>
		/// Simply the String "TabsLocation" representing where the tabs for pinned pages get drawn
		/// Type: <see cref="int"/>
		/// </summary>
		private static readonly string TabsLocationKey = "TabsLocation";

		/// <summary>
		/// Simply the String "BookmarksLocation" representing where the tabs for saved bookmarks of notebook pages get drawn
		/// Type: <see cref="int"/>
		/// </summary>
		private static readonly string BookmarksLocationKey = "BookmarksLocation";

		/// <summary>
		/// Simply the string "DCS_UserDir" representing the directory for the primary user of DCS (i.e. %UserProfile%\Saved Games\DCS.openbeta) -
		/// Used for DCS Auto Page Loading.
		/// Type: <see cref="string"/>
		/// </summary>
		private static readonly string DCS_UserDirKey = "DCS_UserDir";

		/// <summary>
		/// Simply the string "DCS_UserDirAlt" representing the directory for the alternative user of DCS (i.e. %UserProfile%\Saved Games\DCS) -
		/// Used for DCS Auto Page Loading.
		/// Type: <see cref="string"/>
		/// </summary>
		private static readonly string DCS_UserDirAltKey = "DCS_UserDirAlt";

		/// <summary>
		/// Simply the string "DCS_AutoloadMiz" representing whether or not .miz files are autoloaded for DCS user directories
		/// Type: <see cref="bool"/>
		/// </summary>
		private static readonly string DCS_AutoloadMizKey = "DCS_AutoloadMiz";

		/// <summary>
		/// Simply the string "DCS_AutoloadPrefix" representing a user-defined string that must appear before the .miz name for autloading purposes.
		/// Can be empty string to disable.
		/// Type: <see cref="string"/>
		/// </summary>
		private static readonly string DCS_AutoloadPrefixKey = "DCS_AutoloadPrefix";

		/// <summary>
		/// Simply the string "DCS_BriefingFont" representing the font size when generting a new briefing
		/// </summary>
		private static readonly string DCS_BriefingFontKey = "DCS_BriefingFont";

		/// <summary>
		/// Simply the string "DCS_DefaultCoalition" representing the default coalition when generting a new briefing
		/// </summary>
		private static readonly string DCS_DefaultCoalitionKey = "DCS_DefaultCoalition";

		/// <summary>
		/// Simply the string "ReopenLast" representing whether or not the last underlying page is reopened on startup
		/// Type: <see cref="bool"/>
		/// </summary>
		private static readonly string ReopenLastKey = "ReopenLast";

		/// <summary>
		/// Simply the string "ReopenKeepStrokes" representing whether or not the strokes from the last underlying page are maintained on a new load.
		/// Type: <see cref="bool"/>
		/// </summary>
		private static readonly string ReopenKeepStrokesKey = "ReopenKeepStrokes";

		/// <summary>
		/// Simply the string "SuperSampling" representing the supersampling ratio to use in editing. Will be a value in tenths of the scale
		/// Type: <see cref="int"/>
		/// </summary>
		private static readonly string SuperSamplingKey = "SuperSampling";

		/// <summary>
		/// Simply the string "DCS_AutoHeaderColor" representing the color of automatically added headers in generted DCS briefings
		/// </summary>
		private static readonly string DCS_AutoHeaderColorKey = "DCS_AutoHeaderColor";


		/// <summary>
		/// Simply the string "InputConfig" representing configuration for the input manager!
		/// </summary>
		private static readonly string InputConfigKey = "InputConfig";

		/// <summary>
		/// Simply the string "VR_Brightness" representing how much to darken the VR display. From [0;1], where 1 is no darkening
		/// Type: <see cref="float"/>
		/// </summary>
		private static readonly string VR_BrightnessKey = "VR_Brightness";

		/// <summary>
		/// Simply the string "VR_DefaultFocusFactorW" representing how much on average the cursor extends to the border of the screen in X axis when in non-focused display mode
		/// Type: <see cref="float"/>
		/// </summary>
		private static readonly string VR_DefaultFocusFactorWKey = "VR_DefaultFocusFactorW";

		/// <summary>
		/// Simply the string "VR_DefaultFocusFactorH" representing how much on average the cursor extends to the border of the screen in Y axis when in non-focused display mode
		/// Type: <see cref="float"/>
		/// </summary>
		private static readonly string VR_DefaultFocusFactorHKey = "VR_DefaultFocusFactorH";


		/// <summary>
		/// Simply the string "VR_FocusedFocusFactorW" representing how much on average the cursor extends to the border of the screen in X axis when in focused display mode
		/// Type: <see cref="float"/>
		/// </summary>
		private static readonly string VR_FocusedFocusFactorWKey = "VR_FocusedFocusFactorW";

		/// <summary>
		/// Simply the string "VR_FocusedFocusFactorH" representing how much on average the cursor extends to the border of the screen in Y axis when in focused display mode
		/// Type: <see cref="float"/>
		/// </summary>
		private static readonly string VR_FocusedFocusFactorHKey = "VR_FocusedFocusFactorH";


		/// <summary>
		/// Simply the string "Stroke1_Color" representing the color of ink stroke preset 1
		/// Type: <see cref="string"/> in the HTML format
		/// </summary>
		private static readonly string Stroke1_ColorKey = "Stroke1_Color";

		/// <summary>
		/// Simply the string "Stroke1_Size" representing the size of ink stroke preset 1
		/// Type: <see cref="int"/>
		/// </summary>
		private static readonly string Stroke1_SizeKey = "Stroke1_Size";

		/// <summary>
		/// Simply the string "Stroke2_Color" representing the color of ink stroke preset 2
		/// Type: <see cref="string"/> in the HTML format
		/// </summary>
		private static readonly string Stroke2_ColorKey = "Stroke2_Color";

		/// <summary>
		/// Simply the string "Stroke2_Size" representing the size of ink stroke preset 2
		/// Type: <see cref="int"/>
		/// </summary>
		private static readonly string Stroke2_SizeKey = "Stroke2_Size";

		/// <summary>
		/// Simply the string "Stroke3_Color" representing the color of ink stroke preset 3
		/// Type: <see cref="string"/> in the HTML format
		/// </summary>
		private static readonly string Stroke3_ColorKey = "Stroke3_Color";

		/// <summary>
		/// Simply the string "Stroke3_Size" representing the size of ink stroke preset 3
		/// Type: <see cref="int"/>
		/// </summary>
		private static readonly string Stroke3_SizeKey = "Stroke3_Size";

		/// <summary>
		/// Simply the string "Stroke4_Color" representing the color of ink stroke preset 4
		/// Type: <see cref="string"/> in the HTML format
		/// </summary>
		private static readonly string Stroke4_ColorKey = "Stroke4_Color";

		/// <summary>
		/// Simply the string "Stroke4_Size" representing the size of ink stroke preset 4
		/// Type: <see cref="int"/>
		/// </summary>
		private static readonly string Stroke4_SizeKey = "Stroke4_Size";


		/// <summary>
		/// Simply the string "VR_Mode" representing what VR display mode is used by default
		/// Type: <see cref="int"/>, where 
		///		0 means static panel
		///		1 means follow head
		///		2 means follow headset
		/// </summary>
		private static readonly string VR_ModeKey = "VR_Mode";

		/// <summary>
		/// Simply the string "VR_SwitchMode" representing what VR display mode is used when switching modes with a keypress or gesture
		/// Type: <see cref="int"/>, where 
		///		0 means cycle all
		///		1 means toggle static panel/follow head
		///		2 means toggle static panel/follow headset
		/// </summary>
		private static readonly string VR_SwitchModeKey = "VR_SwitchMode";

		/// <summary>
		/// Simply the string "Pen_InvertDrawGesture" representing whether or not the order between the draw and erase gestures are reversed.
		/// </summary>
		private static readonly string Pen_InvertDrawGestureKey = "Pen_InvertDrawGesture";


		/// <summary>
		/// Simply the string "OVR_Exe" representing the path to the executable for the optional automatically launched external VR application.
		/// Type: <see cref="string"/>
		/// </summary>
		private static readonly string OVR_ExeKey = "OVR_Exe";

		/// <summary>
		/// Simply the string "OVR_ExeArgs" representing the arguments to be passed to the external VR application when launched
		/// Type: <see cref="string"/>
		/// </summary>
		private static readonly string OVR_ExeArgsKey = "OVR_ExeArgs";


		/// <summary>
		/// Simply the string "OVR_3DApi" representing the graphical interops API that should be used with kneeboard panels.
		/// Type <see cref="int"/>, where 0 = Oculus Legacy, 1 = OpenXR, 2 = Experimental
		/// </summary>
		private static readonly string OVR_3DApiKey = "OVR_3DApi";

		/// <summary>
		/// Simply the string "OVR_KeepDepth" representing whether or not depth information is Kept when interoping with OpenXR
		/// Type <see cref="bool"/>, where True means that depth information is kept and VRK panels and the external VR app will
		/// properly detect depth information of each other.
		/// Otherwise, depth information is dropped and each are considered to be drawn infront of the other.
		/// </summary>
		private static readonly string OVR_KeepDepthKey = "OVR_KeepDepth";

		/// <summary>
		/// Simply the string "OVR_HandsEnabled" representing whether or not sticky handsets should be provided and allow cursor overriding on panels
		/// Type <see cref="bool"/>
		/// </summary>
		private static readonly string OVR_HandsEnabledKey = "OVR_HandsEnabled";

		/// <summary>
		/// Simply the string "DefaultLayout" representing the file path to the default Layout
		/// Type <see cref="string"/>
		/// </summary>
		private static readonly string DefaultLayoutKey = "DefaultLayout";

		/// <summary>
		///		Simply the String "VR_RotX2" reperesenting the X component of the Quaternion describing the rotation
		///		of the second kneeboard panel.
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_RotX2Key = "VR_RotX2";

		/// <summary>
		///		Simply the String "VR_RotY2" reperesenting the Y component of the Quaternion describing the rotation
		///		of the second kneeboard panel.
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_RotY2Key = "VR_RotY2";

		/// <summary>
		///		Simply the String "VR_RotZ2" reperesenting the Z component of the Quaternion describing the rotation
		///		of the second kneeboard panel.
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_RotZ2Key = "VR_RotZ2";

		/// <summary>
		///		Simply the String "VR_RotW2" reperesenting the W component of the Quaternion describing the rotation
		///		of the second kneeboard panel.
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_RotW2Key = "VR_RotW2";


		/// <summary>
		///		Simply the String "VR_Px2" reperesenting the X component of the position of the second kneeboard panel
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_Px2Key = "VR_Px2";

		/// <summary>
		///		Simply the String "VR_Py2" reperesenting the Y component of the position of the second kneeboard panel
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_Py2Key = "VR_Py2";

		/// <summary>
		///		Simply the String "VR_Pz2" reperesenting the Z component of the position of the second kneeboard panel
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_Pz2Key = "VR_Pz2";

		/// <summary>
		///		Simply the String "VR_DefaultWidth2" reperesenting the width of the second kneeboard panel when not focused
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_DefaultWidth2Key = "VR_DefaultWidth2";

		/// <summary>
		///		Simply the String "VR_DefaultAlpha2" reperesenting how much the second kneeboard panel shows of the background
		///		when shown when not focused
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_DefaultAlpha2Key = "VR_DefaultAlpha2";

		/// <summary>
		///		Simply the String "VR_FocusedWidth2" reperesenting the width of the second kneeboard panel when focused
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_FocusedWidth2Key = "VR_FocusedWidth2";

		/// <summary>
		///		Simply the String "VR_FocusedAlpha2" reperesenting how much the second kneeboard panel shows of the background
		///		when shown when focused
		///		Type: <c><see cref="float"/></c>
		/// </summary>
		private static readonly string VR_FocusedAlpha2Key = "VR_FocusedAlpha2";

		/// <summary>
		/// Simply the String "TabsLocation2" reperesenting where the tabs for pinned pages of the second kneeboard get drawn
		/// Type: <see cref="int"/>
		/// </summary>
		private static readonly string TabsLocation2Key = "TabsLocation2";

		/// <summary>
		/// Simply the String "BookmarksLocation2" representing where the tabs for saved bookmarks of notebook pages for the second kneeboard get drawn
		/// Type: <see cref="int"/>
		/// </summary>
		private static readonly string BookmarksLocation2Key = "BookmarksLocation2";

		/// <summary>
		/// Simply the String "DCS_ExeArgsForceVR" representing whether or not the -force_enable_VR flag should be used
		/// </summary>
		private static readonly string DCS_ExeArgsForceVRKey = "DCS_ExeArgsForceVR";

		/// <summary>
		/// Simply the string "DCS_Scratchpad" representing whether or not the user's scratchpad should be added to their list of DCS User directories
		/// </summary>
		private static readonly string DCS_ScratchpadKey = "DCS_Scratchpad";

		/// <summary>
		/// Simply the string "DCS_ScratchpadAlt" representing whether or not the user's scratchpad should be added to their list of DCS User directories
		/// </summary>
		private static readonly string DCS_ScratchpadAltKey = "DCS_ScratchpadAlt";

		/// <summary>
		/// Simply the string "Ink_FitToCurve" representing whether or not the ink should if possible and smart be fitted to curves!
		/// </summary>
		private static readonly string Ink_FitToCurveKey = "Ink_FitToCurve";

		/// <summary>
		/// Simply the string "Hand_Ox" representing the X offset of the origin of the VR handheld device
		/// </summary>
		private static readonly string Hand_OxKey = "Hand_Ox";

		/// <summary>
		/// Simply the string "Hand_Oy" representing the Y offset of the origin of the VR handheld device
		/// </summary>
		private static readonly string Hand_OyKey = "Hand_Oy";

		/// <summary>
		/// Simply the string "Hand_Oz" representing the Z offset of the origin of the VR handheld device
		/// </summary>
		private static readonly string Hand_OzKey = "Hand_Oz";

		/// <summary>
		/// Simply the string "KB1_Tablet" representing the device ID of the tablet that this kneeboard should accept the pen input from.
		/// </summary>
		private static readonly string KB1_TabletKey = "KB1_Tablet";

		/// <summary>
		/// Simply the string "KB2_Tablet" representing the device ID of the tablet that this kneeboard should accept the pen input from.
		/// </summary>
		private static readonly string KB2_TabletKey = "KB2_Tablet";

		/// <summary>
		/// Whether or not to launch the external VR program at application launch.
		/// </summary>
		private static readonly string OVR_AutostartExeKey = "OVR_AutostartExe";

		/// <summary>
		/// The font size used throughout the program.
		/// </summary>
		private static readonly string TextFontKey = "TextFont";

		/// <summary>
		/// Whether or not the toolbar should be ontop of the kneeboard in the VR window.
		/// </summary>
		private static readonly string ToolbarOnTopKey = "ToolbarOnTop";

		/// <summary>
		/// Whether or not the second kneeboard should be visible in the VR window
		/// </summary>
		private static readonly string Kneeboard2VisibleKey = "Kneeboard2Visible";

		/// <summary>
		/// The page cache size.
		/// </summary>
		private static readonly string PageCacheSizeKey = "PageCacheSize";

		/// <summary>
		/// Simply the string "ProtectDeleteWithErase".
		/// Type: <see cref="bool"/>
		/// </summary>
		private static readonly string ProtectDeleteWithEraseKey = "ProtectDeleteWithErase";


		#endregion Keys



		#region Properties

		/// <summary>
		/// Every property reads the key straight from the JObject. A missing key or a token of the
		/// wrong type makes the cast throw, which is why CheckAndCompleteObject must run first.
		/// Setters raise the change notification that sets Dirty.
		/// </summary>
		public string ProfileVersion
		{
			get => (string)this[ProfileVersionKey];
			set => this[ProfileVersionKey] = value;
		}

		public float VR_RotX
		{
			get => (float)this[VR_RotXKey];
			set => this[VR_RotXKey] = value;
		}

		public float VR_RotY
		{
			get => (float)this[VR_RotYKey];
			set => this[VR_RotYKey] = value;
		}

		public float VR_RotZ
		{
			get => (float)this[VR_RotZKey];
			set => this[VR_RotZKey] = value;
		}

		public float VR_RotW
		{
			get => (float)this[VR_RotWKey];
			set => this[VR_RotWKey] = value;
		}

		public float VR_Px
		{
			get => (float)this[VR_PxKey];
			set => this[VR_PxKey] = value;
		}

		public float VR_Py
		{
			get => (float)this[VR_PyKey];
			set => this[VR_PyKey] = value;
		}

		public float VR_Pz
		{
			get => (float)this[VR_PzKey];
			set => this[VR_PzKey] = value;
		}

		public float VR_DefaultWidth
		{
			get => (float)this[VR_DefaultWidthKey];
			set => this[VR_DefaultWidthKey] = value;
		}

		public float VR_DefaultAlpha
		{
			get => (float)this[VR_DefaultAlphaKey];
			set => this[VR_DefaultAlphaKey] = value;
		}

		public float VR_FocusedWidth
		{
			get => (float)this[VR_FocusedWidthKey];
			set => this[VR_FocusedWidthKey] = value;
		}

		public float VR_FocusedAlpha
		{
			get => (float)this[VR_FocusedAlphaKey];
			set => this[VR_FocusedAlphaKey] = value;
		}

		public bool VR_HQ
		{
			get => (bool)this[VR_HQKey];
			set => this[VR_HQKey] = value;
		}

		public float VR_FocusDelay
		{
			get => (float)this[VR_FocusDelayKey];
			set => this[VR_FocusDelayKey] = value;
		}

		public int CursorSize
		{
			get => (int)this[CursorSizeKey];
			set => this[CursorSizeKey] = value;
		}

		public int CursorUnfocusedSize
		{
			get => (int)this[CursorUnfocusedSizeKey];
			set => this[CursorUnfocusedSizeKey] = value;
		}

		public bool WinTab_RelativeButtons
		{
			get => (bool)this[WinTab_RelativeButtonsKey];
			set => this[WinTab_RelativeButtonsKey] = value;
		}

		public int Tablet_Rotation
		{
			get => (int)this[Tablet_RotationKey];
			set => this[Tablet_RotationKey] = value;
		}
		public int Tablet_Rotation2
		{
			get => (int)this[Tablet_Rotation2Key];
			set => this[Tablet_Rotation2Key] = value;
		}

		public int TabsLocation
		{
			get => (int)this[TabsLocationKey];
			set => this[TabsLocationKey] = value;
		}

		public int BookmarksLocation
		{
			get => (int)this[BookmarksLocationKey];
			set => this[BookmarksLocationKey] = value;
		}

		public string DCS_UserDir
		{
			get => (string)this[DCS_UserDirKey];
			set => this[DCS_UserDirKey] = value;
		}

		public string DCS_UserDirAlt
		{
			get => (string)this[DCS_UserDirAltKey];
			set => this[DCS_UserDirAltKey] = value;
		}

		public bool DCS_AutoloadMiz
		{
			get => (bool)this[DCS_AutoloadMizKey];
			set => this[DCS_AutoloadMizKey] = value;
		}

		public string DCS_AutoloadPrefix
		{
			get => (string)this[DCS_AutoloadPrefixKey];
			set => this[DCS_AutoloadPrefixKey] = value;
		}

		public int DCS_BriefingFont
		{
			get => (int)this[DCS_BriefingFontKey];
			set => this[DCS_BriefingFontKey] = value;
		}

		public int DCS_DefaultCoalition
		{
			get => (int)this[DCS_DefaultCoalitionKey];
			set => this[DCS_DefaultCoalitionKey] = value;
		}

		public bool ReopenLast
		{
			get => (bool)this[ReopenLastKey];
			set => this[ReopenLastKey] = value;
		}

		public bool ReopenKeepStrokes
		{
			get => (bool)this[ReopenKeepStrokesKey];
			set => this[ReopenKeepStrokesKey] = value;
		}

		public int SuperSampling
		{
			get => (int)this[SuperSamplingKey];
			set => this[SuperSamplingKey] = value;
		}

		public string DCS_AutoHeaderColor
		{
			get => (string)this[DCS_AutoHeaderColorKey];
			set => this[DCS_AutoHeaderColorKey] = value;
		}

		public string InputConfig
		{
			get => (string)this[InputConfigKey];
			set => this[InputConfigKey] = value;
		}


		public float VR_Brightness
		{
			get => (float)this[VR_BrightnessKey];
			set => this[VR_BrightnessKey] = value;
		}

		public float VR_DefaultFocusFactorW
		{
			get => (float)this[VR_DefaultFocusFactorWKey];
			set => this[VR_DefaultFocusFactorWKey] = value;
		}

		public float VR_DefaultFocusFactorH
		{
			get => (float)this[VR_DefaultFocusFactorHKey];
			set => this[VR_DefaultFocusFactorHKey] = value;
		}

		public float VR_FocusedFocusFactorW
		{
			get => (float)this[VR_FocusedFocusFactorWKey];
			set => this[VR_FocusedFocusFactorWKey] = value;
		}

		public float VR_FocusedFocusFactorH
		{
			get => (float)this[VR_FocusedFocusFactorHKey];
			set => this[VR_FocusedFocusFactorHKey] = value;
		}

		public string Stroke1_Color
		{
			get => (string)this[Stroke1_ColorKey];
			set => this[Stroke1_ColorKey] = value;
		}

		public int Stroke1_Size
		{
			get => (int)this[Stroke1_SizeKey];
			set => this[Stroke1_SizeKey] = value;
		}

		public string Stroke2_Color
		{
			get => (string)this[Stroke2_ColorKey];
			set => this[Stroke2_ColorKey] = value;
		}

		public int Stroke2_Size
		{
			get => (int)this[Stroke2_SizeKey];
			set => this[Stroke2_SizeKey] = value;
		}

		public string Stroke3_Color
		{
			get => (string)this[Stroke3_ColorKey];
			set => this[Stroke3_ColorKey] = value;
		}

		public int Stroke3_Size
		{
			get => (int)this[Stroke3_SizeKey];
			set => this[Stroke3_SizeKey] = value;
		}

		public string Stroke4_Color
		{
			get => (string)this[Stroke4_ColorKey];
			set => this[Stroke4_ColorKey] = value;
		}

		public int Stroke4_Size
		{
			get => (int)this[Stroke4_SizeKey];
			set => this[Stroke4_SizeKey] = value;
		}

		public int VR_Mode
		{
			get => (int)this[VR_ModeKey];
			set => this[VR_ModeKey] = value;
		}

		public int VR_SwitchMode
		{
			get => (int)this[VR_SwitchModeKey];
			set => this[VR_SwitchModeKey] = value;
		}

		public bool Pen_InvertDrawGesture
		{
			get => (bool)this[Pen_InvertDrawGestureKey];
			set => this[Pen_InvertDrawGestureKey] = value;
		}

		public string OVR_Exe
		{
			get => (string)this[OVR_ExeKey];
			set => this[OVR_ExeKey] = value;
		}

		public string OVR_ExeArgs
		{
			get => (string)this[OVR_ExeArgsKey];
			set => this[OVR_ExeArgsKey] = value;
		}

		public int OVR_3DApi
		{
			get => (int)this[OVR_3DApiKey];
			set => this[OVR_3DApiKey] = value;
		}

		/// <summary>
		/// This property reads and writes the "OVR_KeepDepth" key.
		/// </summary>
		public bool OVR_DropDepth
		{
			get => (bool)this[OVR_KeepDepthKey];
			set => this[OVR_KeepDepthKey] = value;
		}

		public bool OVR_HandsEnabled
		{
			get => (bool)this[OVR_HandsEnabledKey];
			set => this[OVR_HandsEnabledKey] = value;
		}

		public string DefaultLayout
		{
			get => (string)this[DefaultLayoutKey];
			set => this[DefaultLayoutKey] = value;
		}


		public float VR_RotX2
		{
			get => (float)this[VR_RotX2Key];
			set => this[VR_RotX2Key] = value;
		}

		public float VR_RotY2
		{
			get => (float)this[VR_RotY2Key];
			set => this[VR_RotY2Key] = value;
		}

		public float VR_RotZ2
		{
			get => (float)this[VR_RotZ2Key];
			set => this[VR_RotZ2Key] = value;
		}

		public float VR_RotW2
		{
			get => (float)this[VR_RotW2Key];
			set => this[VR_RotW2Key] = value;
		}

		public float VR_Px2
		{
			get => (float)this[VR_Px2Key];
			set => this[VR_Px2Key] = value;
		}

		public float VR_Py2
		{
			get => (float)this[VR_Py2Key];
			set => this[VR_Py2Key] = value;
		}

		public float VR_Pz2
		{
			get => (float)this[VR_Pz2Key];
			set => this[VR_Pz2Key] = value;
		}

		public float VR_DefaultWidth2
		{
			get => (float)this[VR_DefaultWidth2Key];
			set => this[VR_DefaultWidth2Key] = value;
		}

		public float VR_DefaultAlpha2
		{
			get => (float)this[VR_DefaultAlpha2Key];
			set => this[VR_DefaultAlpha2Key] = value;
		}

		public float VR_FocusedWidth2
		{
			get => (float)this[VR_FocusedWidth2Key];
			set => this[VR_FocusedWidth2Key] = value;
		}

		public float VR_FocusedAlpha2
		{
			get => (float)this[VR_FocusedAlpha2Key];
			set => this[VR_FocusedAlpha2Key] = value;
		}

		public int TabsLocation2
		{
			get => (int)this[TabsLocation2Key];
			set => this[TabsLocation2Key] = value;
		}

		public int BookmarksLocation2
		{
			get => (int)this[BookmarksLocation2Key];
			set => this[BookmarksLocation2Key] = value;
		}

		public bool DCS_ExeArgsForceVR
		{
			get => (bool)this[DCS_ExeArgsForceVRKey];
			set => this[DCS_ExeArgsForceVRKey] = value;
		}

		public bool DCS_Scratchpad
		{
			get => (bool)this[DCS_ScratchpadKey];
			set => this[DCS_ScratchpadKey] = value;
		}

		public bool DCS_ScratchpadAlt
		{
			get => (bool)this[DCS_ScratchpadAltKey];
			set => this[DCS_ScratchpadAltKey] = value;
		}

		public bool Ink_FitToCurve
		{
			get => (bool)this[Ink_FitToCurveKey];
			set => this[Ink_FitToCurveKey] = value;
		}

		public float Hand_Ox
		{
			get => (float)this[Hand_OxKey];
			set => this[Hand_OxKey] = value;
		}

		public float Hand_Oy
		{
			get => (float)this[Hand_OyKey];
			set => this[Hand_OyKey] = value;
		}

		public float Hand_Oz
		{
			get => (float)this[Hand_OzKey];
			set => this[Hand_OzKey] = value;
		}

		public string KB1_Tablet
		{
			get => (string)this[KB1_TabletKey];
			set => this[KB1_TabletKey] = value;
		}

		public string KB2_Tablet
		{
			get => (string)this[KB2_TabletKey];
			set => this[KB2_TabletKey] = value;
		}

		public bool OVR_AutostartExe
		{
			get => (bool)this[OVR_AutostartExeKey];
			set => this[OVR_AutostartExeKey] = value;
		}

		public int TextFont
		{
			get => (int)this[TextFontKey];
			set => this[TextFontKey] = value;
		}

		public bool ToolbarOnTop
		{
			get => (bool)this[ToolbarOnTopKey];
			set => this[ToolbarOnTopKey] = value;
		}

		public bool Kneeboard2Visible
		{
			get => (bool)this[Kneeboard2VisibleKey];
			set => this[Kneeboard2VisibleKey] = value;
		}

		public int PageCacheSize
		{
			get => (int)this[PageCacheSizeKey];
			set => this[PageCacheSizeKey] = value;
		}

		public bool ProtectDeleteWithErase
		{
			get => (bool)this[ProtectDeleteWithEraseKey];
			set => this[ProtectDeleteWithEraseKey] = value;
		}

		#endregion Properties

		/// <summary>
		/// Written only into profiles that have no ProfileVersion key yet.
		/// </summary>
		private static readonly string CurProfileVersion = "1.2.0";
	}
}
