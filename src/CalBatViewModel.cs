/*
 * Calibrates the battery voltage reading by adjusting the scale of the ADC channel that measures
 * it. Opening the view, Download and SelectInt all call GetCalBatteryUobj, which reads
 * BatSetting[n] and Battery[n] together, then reads the ADCSetting instance named by BatSetting's
 * VoltADC field, and fills CurVolt and OldScale. The user enters the measured voltage in RealVolt,
 * and CalculationScale turns the three values into NewScale using CalBattery. Upload writes
 * NewScale into ADCSetting[VoltADC].Scale and offers to save it on the device; Save saves that
 * field without writing anything first.
 */
using HostShare;
using HostShare.Service;
using HostShare.UAV;
using StyletIoC;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Component.TPLink;
using Component.UObject;
using Component.UAV;
using Stylet;

namespace Calibrator
{
    public class CalBatViewModel : Screen, ICalibrator
    {
        #region Define
        private readonly IContainer _container;
        private readonly IWindowManager _winManager;
        private CalBattery _CalBattery;
        /// <summary>
        /// Observable so the view follows the Clear and Add calls made in the constructor.
        /// </summary>
        private ObservableCollection<int> _AllBatteryInst = new ObservableCollection<int>();
        #endregion
        #region Property

        public ObservableCollection<int> AllBatInst
        {
            get { return _AllBatteryInst; }
            set
            {
                if (Equals(AllBatInst, value))
                {
                    return;
                }

                _AllBatteryInst = value;
                OnPropertyChanged(nameof(AllBatInst));
            }
        }
        private int _selBatInst = 0;
        public int SelBatInst
        {
            get { return _selBatInst; }
            set
            {
                if (_selBatInst == value)
                {
                    return;
                }

                _selBatInst = value;
                OnPropertyChanged(nameof(SelBatInst));
            }
        }

        /// <summary>
        /// Scale read from ADCSetting; the device field is a UInt16 shown here as a float.
        /// </summary>
        private float _oldScale = 0;
        public float OldScale
        {
            get { return _oldScale; }
            set
            {
                if (_oldScale == value)
                {
                    return;
                }

                _oldScale = value;
                OnPropertyChanged(nameof(OldScale));
            }
        }

        /// <summary>
        /// Reset to 0 after every read so a result computed for another instance does not remain;
        /// filled by CalculationScale.
        /// </summary>
        private float _newScale = 0;
        public float NewScale
        {
            get { return _newScale; }
            set
            {
                if (_newScale == value)
                {
                    return;
                }

                _newScale = value;
                OnPropertyChanged(nameof(NewScale));
            }
        }

        /// <summary>
        /// Voltage measured by the user, in volts.
        /// </summary>
        private float _realVolt = 0;
        public float RealVolt
        {
            get { return _realVolt; }
            set
            {
                if (_realVolt == value)
                {
                    return;
                }

                _realVolt = value;
                OnPropertyChanged(nameof(RealVolt));
            }
        }

        /// <summary>
        /// Voltage reported by the device, in volts, from the Battery Volt field in millivolts.
        /// </summary>
        private float _curVolt = 0;
        public float CurVolt
        {
            get { return _curVolt; }
            set
            {
                if (_curVolt == value)
                {
                    return;
                }

                _curVolt = value;
                OnPropertyChanged(nameof(CurVolt));
            }
        }

        #endregion
        #region Constructor

        public CalBatViewModel(IContainer container, IWindowManager winManager)
        {
            _container = container;
            _winManager = winManager;

            DisplayName = Tr.Get("Calibration.BAT");
            // With no UAVAdmin the instance list stays empty.
            var uavAdm = _container.Get<UAVAdmin>();
            if (uavAdm != null)
            {
                // The instance count comes from the BatSetting metadata; without it there is none.
                var count = uavAdm.CurrUAV.Admin.AllMeta.Find(f => f.TypeName == "BatSetting")?.InstCnt ?? 0;
                AllBatInst.Clear();
                for (int i = 0; i < count; i++)
                {
                    AllBatInst.Add(i);
                }
            }
        }

        /// <summary>
        /// The first read uses instance 0, the starting value of SelBatInst.
        /// </summary>
        protected override void OnViewLoaded()
        {
            GetCalBatteryUobj(SelBatInst);
        }


        #endregion
        #region Methods
        /// <summary>
        /// Any failure shows a warning and returns before the properties change, so the screen
        /// keeps the previous values. A negative instance is ignored.
        /// </summary>
        private async void GetCalBatteryUobj(int batInst)
        {
            if (batInst < 0)
            {
                return;
            }
            var batSettingName = $"BatSetting[{batInst}]";
            var batteryName = $"Battery[{batInst}]";

            var tasks = new List<Task<RspCode>>();

            var uavAdm = _container.Get<UAVAdmin>();
            var curUav = uavAdm.CurrUAV;

            // Both requests are started before anything is awaited, so they run at the same time.
            tasks.Add(curUav.Link.DoCmdGetField(curUav.Admin, batSettingName));
            tasks.Add(curUav.Link.DoCmdGetField(curUav.Admin, batteryName));

            var results = Task.WhenAll(tasks);
            var infoVm = _container.Get<InfoBoxViewModel>();
            try
            {
                await results;
            }
            catch (Exception e)
            {
                infoVm.Warn($"获取参数出错:{e}");
                return;
            }
            // Checked even after a clean await so that a cancelled set, or a field not read OK,
            // still stops here.
            if (results.Status != TaskStatus.RanToCompletion || Array.Exists(results.Result, rsp => rsp != RspCode.OK))
            {
                infoVm.Warn("获取参数失败！");
                return;
            }
            // VoltADC holds the index of the ADC instance that measures this battery; this read
            // has to wait for BatSetting because the name of the next object depends on it.
            var adcInstId = curUav.Admin[batSettingName]["VoltADC"];
            if (adcInstId == null)
            {
                infoVm.Warn("获取参数[BatSetting.VoltADC]失败！");
                return;
            }
            var adcSettingName = $"ADCSetting[{adcInstId}]";
            var adcrsp = await curUav.Link.DoCmdGetField(curUav.Admin, adcSettingName);
            if (adcrsp != RspCode.OK)
            {
                infoVm.Warn("获取参数[ADCSetting]失败！");
                return;
            }

            // The field values are unboxed as UInt16. Example: Volt 12600 gives CurVolt 12.6.
            CurVolt = (UInt16)curUav.Admin[batteryName]["Volt"] / 1000f;
            OldScale = (UInt16)curUav.Admin[adcSettingName]["Scale"];
            // RealVolt starts equal to CurVolt, so running CalculationScale without editing it
            // gives NewScale equal to OldScale.
            RealVolt = CurVolt;
            NewScale = 0f;
        }
        public void Download()
        {
            GetCalBatteryUobj(SelBatInst);

        }

        /// <summary>
        /// Not awaited by the command handler; every outcome is reported through the info box.
        /// </summary>
        public async void Upload()
        {
            var uavAdm = _container.Get<UAVAdmin>();
            var curUav = uavAdm.CurrUAV;
            var infoVm = _container.Get<InfoBoxViewModel>();
            if (curUav != null)
            {
                // The ADC instance is the one VoltADC names, as in the read.
                var adcInstId = curUav.Admin[$"BatSetting[{SelBatInst}]"]["VoltADC"];
                var uobjFieldId = curUav.Admin.FieldId($"ADCSetting[{adcInstId}].Scale");
                // UInt32.MaxValue is the value that means the field path was not found; nothing is
                // sent in that case.
                if (uobjFieldId == UInt32.MaxValue)
                {
                    infoVm.Warn($"Invalid ADCSetting[{adcInstId}].Scale fieldId");
                    return;
                }
                // The float is cast to ushort, which drops the fraction, e.g. 1050.7 is sent as
                // 1050.
                var result = await curUav.Link.DoCmdSetField(curUav.Admin, uobjFieldId, (ushort)NewScale);
                if (result == RspCode.OK)
                {
                    // The save question is asked only after the write succeeds, and the save runs
                    // only on Yes.
                    var yesno = infoVm.YesNo("上传成功! 是否保存参数？");
                    if (yesno == InfoBoxResult.Yes)
                    {
                        var saveResult = await curUav.Link.DoCmdSaveSetting(uobjFieldId);
                        if (saveResult == RspCode.OK)
                        {
                            infoVm.Info("保存成功！");
                        }
                        else
                        {
                            infoVm.Warn($"保存失败！info:{saveResult}");
                        }
                    }
                }
                else
                {
                    infoVm.Warn($"上传失败！info：{result}");
                }
            }
            else
            {
                infoVm.Warn("未初始化飞机模型，请先联机！");
            }
        }
        /// <summary>
        /// Saves the scale already held by the device; to store NewScale, call Upload first.
        /// </summary>
        public async void Save()
        {
            var uavAdm = _container.Get<UAVAdmin>();
            var curUav = uavAdm.CurrUAV;
            var infoVm = _container.Get<InfoBoxViewModel>();
            if (curUav != null)
            {
                // The save uses the same VoltADC field as Upload.
                var adcInstId = curUav.Admin[$"BatSetting[{SelBatInst}]"]["VoltADC"];
                var uobjFieldId = curUav.Admin.FieldId($"ADCSetting[{adcInstId}].Scale");
                if (uobjFieldId == UInt32.MaxValue)
                {
                    infoVm.Warn($"Invalid ADCSetting[{adcInstId}].Scale fieldId");
                    return;
                }
                var result = await curUav.Link.DoCmdSaveSetting(uobjFieldId);
                if (result == RspCode.OK)
                {
                    infoVm.Info("保存成功！");
                }
                else
                {
                    infoVm.Warn($"保存失败！info:{result}");
                }
            }
            else
            {
                infoVm.Warn("未初始化飞机模型，请先联机！");
            }
        }

        /// <summary>
        /// Reads again for the instance now selected in SelBatInst.
        /// </summary>
        public void SelectInt()
        {
            GetCalBatteryUobj(SelBatInst);
        }

        /// <summary>
        /// Both voltages are passed in millivolts; the units cancel in the ratio. Example: CurVolt
        /// 12.0, OldScale 1000 and RealVolt 12.6 give 12600 / 12000 × 1000 = 1050.
        /// </summary>
        public void CalculationScale()
        {
            _CalBattery = new CalBattery(CurVolt * 1000, OldScale);
            NewScale = _CalBattery.Calculate(RealVolt * 1000);
        }
        #endregion
    }
}
