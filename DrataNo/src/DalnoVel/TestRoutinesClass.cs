/*
 * Forwards tester-panel requests to a view model loaded at run time from SolbeRio.dll, calling its
 * public instance members by name through reflection. The constructor runs once, through the
 * double-checked Instance getter. It resolves the assembly, the view model type, that type's
 * static Instance object and its ImageType property, and every later call goes to that one object.
 * When the DLL file is absent these stay null, so each forwarding method skips its call and
 * returns a default: true for CloseAllowed, false for the other bool queries, an empty string for
 * string queries and null for GetTypeList. ImageType and SetMainImage also keep local or
 * camera-manager state in step with the view model.
 */
using System;
using System.IO;
using System.Reflection;

using DrataNo;

namespace DalnoVel
{
    // -------- DalnoVel Methods --------------
    //  This class contains all of the methods required
    //  by the tester panel.  It is a singleton, so all
    //  methods are built around an instance of the 
    //  class.
    public class TestRoutinesClass
    {
        /// <summary>
        /// volatile makes the first, unlocked null check in Instance read the latest published
        /// reference rather than a cached copy.
        /// </summary>
        private static volatile TestRoutinesClass _instance;
        /// <summary>
        /// asm, TesterRoutinesViewModel and trvm stay null unless the DLL file exists, and a null
        /// TesterRoutinesViewModel is the test each method uses to skip the reflective call.
        /// </summary>
        private Assembly asm = null;
        private Type TesterRoutinesViewModel = null;
        private object trvm = null;

        /// <summary>
        /// Looked up once here so the ImageType setter avoids a lookup per write; null without the
        /// DLL, in which case the setter stores only the local value.
        /// </summary>
        private PropertyInfo imageTypePropertyInfo = null;

        // The only method that is allowed to read or write 
        // the value is ImageType.
        private FliFrame.FliImageType _ImageType = FliFrame.FliImageType.LowGain;

        private TestRoutinesClass()
        {
            // The DLL is searched for beside this assembly's own file, not in the process's
            // working directory.
            string DEFAULT_FliTestPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (File.Exists(DEFAULT_FliTestPath + @"\SolbeRio.dll"))
            {
                // LoadFile loads the assembly from this exact path.
                asm = Assembly.LoadFile(DEFAULT_FliTestPath + @"\SolbeRio.dll");
                TesterRoutinesViewModel = asm.GetType("SolbeRio.TestViewModel.TesterRoutinesViewModel");
                // The view model's own singleton, the object the panels reach as
                // TesterRoutinesViewModel.Instance.
                trvm = TesterRoutinesViewModel.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static).GetValue(null);

                imageTypePropertyInfo = TesterRoutinesViewModel.GetProperty("ImageType");
            }
        }

        public static TestRoutinesClass Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both saw null from each building one.
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new TestRoutinesClass();
                        }
                    }
                }

                return _instance;
            }
        }

        private static object _lock = new object();
        private static object syncRoot = new object();

        public FliFrame.FliImageType ImageType
        {
            get { return _ImageType; }
            // The local field is written first, so the getter returns the new value even without
            // the DLL; the view model's ImageType is never read back.
            set { _ImageType = value;
                if (imageTypePropertyInfo != null)
                {
                    imageTypePropertyInfo.SetValue(trvm, value);
                }
            }
        }

        public string AddExtraRoutines()
        {
            // The view model's method is called only for its effect; this method returns an empty
            // string in every case.
            string R = string.Empty;

            if (TesterRoutinesViewModel != null)
            {
                TesterRoutinesViewModel.InvokeMember("AddExtraRoutines", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }

            return R;
        }

        public bool CloseAllowed()
        {
            // Defaults to true so closing is permitted when no view model is loaded.
            bool ReturnVal = true;

            if (TesterRoutinesViewModel != null)
            {
                // InvokeMember returns object; the cast unboxes it, so a non-bool result would
                // throw InvalidCastException.
                ReturnVal = (bool)TesterRoutinesViewModel.InvokeMember("CloseAllowed", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }

            return ReturnVal;
        }

        public string GetActiveRoutineName()
        {
            string R = string.Empty;

            if (TesterRoutinesViewModel != null)
            {
                // A null return from the view model passes through as null rather than the empty
                // default.
                R = (string)TesterRoutinesViewModel.InvokeMember("GetActiveRoutineName", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }

            return R;

        }

        public bool GetIsEqualRowsAboveAndBelowMidlineSelected()
        {
            bool ReturnVal = false;

            if (TesterRoutinesViewModel != null)
            {
                ReturnVal = (bool)TesterRoutinesViewModel.InvokeMember("GetIsEqualRowsAboveAndBelowMidlineSelected", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }

            return ReturnVal;
        }

        public bool GetIsExternalTriggerOnFTMEnabled()
        {
            bool ReturnVal = false;

            if (TesterRoutinesViewModel != null)
            {
                ReturnVal = (bool)TesterRoutinesViewModel.InvokeMember("GetIsExternalTriggerOnFTMEnabled", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }

            return ReturnVal;
        }


        public bool GetIsMergeCenterLineOnDC4320Selected()
        {
            bool ReturnVal = false;

            if (TesterRoutinesViewModel != null)
            {
                ReturnVal = (bool)TesterRoutinesViewModel.InvokeMember("GetIsMergeCenterLineOnDC4320Selected",
                                                         BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
                                                         null, trvm, null);
            }

            return ReturnVal;
        }


        public bool GetIsReadyToImage()
        {
            bool ReturnVal = false;

            if (TesterRoutinesViewModel != null)
            {
                ReturnVal = (bool)TesterRoutinesViewModel.InvokeMember("GetIsReadyToImage", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }

            return ReturnVal;
        }

        public string GetRegisterR0ConfigValue()
        {
            string ReturnVal = string.Empty;

            if (TesterRoutinesViewModel != null)
            {
                ReturnVal = (string)TesterRoutinesViewModel.InvokeMember("GetRegisterR0ConfigValue", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }

            return ReturnVal;
        }

        public Type[] GetTypeList()
        {
            Type[] tl = null;

            if (TesterRoutinesViewModel != null)
            {
                // Returns every type in the loaded assembly, not only the view model; null when no
                // DLL was found.
                tl = asm.GetTypes();
            }

            return tl;
        }

        public void PopulateTesterWithToolSettings()
        {
            if (TesterRoutinesViewModel != null)
            {
                TesterRoutinesViewModel.InvokeMember("PopulateTesterWithToolSettings", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }
        }

        public void SetControlPanelDataContext(Object cp)
        {
            if (TesterRoutinesViewModel != null)
            {
                // The panel object is wrapped as the single argument; InvokeMember picks the
                // member by name and by that argument's run-time type.
                TesterRoutinesViewModel.InvokeMember("SetControlPanelDataContext", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, new object[] { cp });
            }
        }

        public void SetHistogramPanelDataContext(Object hPVM)
        {
            if (TesterRoutinesViewModel != null)
            {
                TesterRoutinesViewModel.InvokeMember("SetHistogramPanelDataContext", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, new object[] { hPVM });
            }
        }

        public void SetLEDDuration()
        {
            if (TesterRoutinesViewModel != null)
            {
                TesterRoutinesViewModel.InvokeMember("SetLEDDuration", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }
        }

        public void SetMainImage(Object newImageType)
        {
            // The camera manager is updated first and whether or not the DLL loaded; the unboxing
            // cast needs newImageType to hold a boxed FliImageType or its underlying integer type.
            // The view model then receives the original object, not the cast value.
            FliProCameraManager.Instance.MainImageType = (FliFrame.FliImageType)newImageType;
            if (TesterRoutinesViewModel != null)
            {
                TesterRoutinesViewModel.InvokeMember("SetMainImage", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, new object[] { newImageType });
            }
        }


        public void Start()
        {
            if (TesterRoutinesViewModel != null)
            {
                TesterRoutinesViewModel.InvokeMember("Start", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }
        }

        public void UpdateToolSettings()
        {
            if (TesterRoutinesViewModel != null)
            {
                TesterRoutinesViewModel.InvokeMember("UpdateToolSettings", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, trvm, null);
            }
        }
    }
}
