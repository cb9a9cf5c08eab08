/*
 * Calibrates a magnetometer. DoCmdStartSample repeatedly reads Mag[i] over the aircraft link into
 * the fitter's sample list until DoCmdStopSample clears the shared sampling flag, and DoCmdCalc
 * then fits those samples and writes the result into the local MagCalib[i]. SetCalibrate copies a
 * MagCalib object's nine values into a three-by-three table, whose view is bound as CalibDataView.
 * Download fetches every MagCalib instance and shows the selected one, Upload sends every
 * instance, and Save asks the aircraft to save the selected one. SelCompassInst picks the instance
 * i for each of these, and within this class only Upload sends local MagCalib values to the
 * aircraft.
 */
using HostShare;
using HostShare.Service;
using HostShare.UAV;
using StyletIoC;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Component.TPLink;
using Component.UObject;
using Stylet;

namespace Calibrator
{
    public class CalMagViewModel : Screen, ICalibrator
    {

        #region Define

        private readonly IContainer _container;
        private readonly IWindowManager _winManager;
        /// <summary>
        /// Holds three rows of three cells. They stay DBNull from NewRow until the first successful
        /// calc or download fills them.
        /// </summary>
        private readonly DataTable _caliDataTab;
        /// <summary>
        /// Its Data list collects the samples from the sampling loop. Each start clears it, so Calc
        /// fits only the samples taken since the last start.
        /// </summary>
        private readonly CalMagAlg _calMagAlg = new CalMagAlg();
        /// <summary>
        /// The sampling loop checks this once per pass, so a stop takes effect only after the
        /// pending read and delay.
        /// </summary>
        private bool _isSampling;

        #endregion

        #region Property
        private DataView _CalibDataView;

        public DataView CalibDataView
        {
            get { return _CalibDataView; }
            set
            {
                if (Equals(_CalibDataView, value))
                {
                    return;
                }

                _CalibDataView = value;
                this.OnPropertyChanged(nameof(CalibDataView));
            }
        }

        /// <summary>
        /// SelCompassInst picks one of these, and that choice names the Mag[i] that is sampled and
        /// the MagCalib[i] that is fitted, shown and saved.
        /// </summary>
        private List<int> _allCompassInst = new List<int>() { 0, 1 };
        public List<int> AllCompassInst
        {
            get { return _allCompassInst; }
            set
            {
                // For a List, Equals compares references, so a new list with the same contents
                // still raises the notification.
                if (Equals(AllCompassInst, value))
                {
                    return;
                }

                _allCompassInst = value;
                this.OnPropertyChanged(nameof(AllCompassInst));
            }
        }

        private int _selCompassInst = 0;
        public int SelCompassInst
        {
            get { return _selCompassInst; }
            set
            {
                if (_selCompassInst == value)
                {
                    return;
                }

                _selCompassInst = value;
                this.OnPropertyChanged(nameof(SelCompassInst));
            }
        }

        private int _sampleCount = 0;
        public int SampleCount
        {
            get { return _sampleCount; }
            set
            {
                if (_sampleCount == value)
                {
                    return;
                }

                _sampleCount = value;
                this.OnPropertyChanged(nameof(SampleCount));
            }
        }

        #endregion

        #region Constructor

        public CalMagViewModel(IContainer container, IWindowManager winManager)
        {
            _container = container;
            _winManager = winManager;

            DisplayName = Tr.Get("Calibration.MAG");
            _caliDataTab = new DataTable();
            // One row each for X, Y and Z; columns are offset, diagonal and off-diagonal, in that order.
            _caliDataTab.Columns.Add(Tr.Get("Offset"));
            _caliDataTab.Columns.Add(Tr.Get("Diag"));
            _caliDataTab.Columns.Add(Tr.Get("Offdiag"));

            _caliDataTab.Rows.Add(_caliDataTab.NewRow());
            _caliDataTab.Rows.Add(_caliDataTab.NewRow());
            _caliDataTab.Rows.Add(_caliDataTab.NewRow());


            // DefaultView is a live view of the table, so the cell writes in SetCalibrate show
            // without CalibDataView being reassigned.
            CalibDataView = _caliDataTab.DefaultView;

        }


        #endregion

        #region Methods

        /// <summary>
        /// Reads the selected magnetometer again and again, adding each reading to the samples, until
        /// DoCmdStopSample.
        /// </summary>
        public async void DoCmdStartSample()
        {
            var uav = _container.Get<UAVAdmin>().CurrUAV;
            // The name is fixed when sampling starts, so changing SelCompassInst during sampling
            // does not switch the magnetometer being read.
            var name = $"Mag[{SelCompassInst}]";

            _calMagAlg.Data.Clear();
            SampleCount = 0;
            _isSampling = true;
            while (_isSampling)
            {
                // A reply other than OK skips that pass but keeps looping. With the link timing
                // out every time, SampleCount stays where it is.
                if (await uav.Link.DoCmdGetField(uav.Admin, name) == RspCode.OK)
                {
                    var mag = uav.Admin[name];
                    // These casts unbox, so X, Y and Z must be held as float or the cast throws.
                    _calMagAlg.Data.Add(new[] { (float)mag["X"], (float)mag["Y"], (float)mag["Z"] });
                    SampleCount = _calMagAlg.Data.Count;
                }
                // The delay spaces the reads by at least 10 ms and yields, so a call to
                // DoCmdStopSample can run between passes.
                await Task.Delay(10);
            }
        }

        public void DoCmdStopSample()
        {
            _isSampling = false;
        }

        /// <summary>
        /// Fits the samples; only a successful fit is written into MagCalib and shown.
        /// </summary>
        public void DoCmdCalc()
        {
            var uav = _container.Get<UAVAdmin>().CurrUAV;
            var infoVm = _container.Get<InfoBoxViewModel>();
            var uobj = uav.Admin[$"MagCalib[{SelCompassInst}]"];

            _calMagAlg.InstId = (ushort)SelCompassInst;
            // GetResult runs only after Run has succeeded. If either returns false, the method
            // warns and leaves the table unchanged.
            if (!_calMagAlg.Run() || !_calMagAlg.GetResult(uobj))
            {
                infoVm.Warn($"{Tr.Get("Calibration")}{Tr.Get("Fail")}");
                return;
            }
            SetCalibrate(uobj);
            infoVm.Info($"{Tr.Get("Calibration")}{Tr.Get("Success")}");
        }

        public async void Download()
        {
            var uavAdm = _container.Get<UAVAdmin>();
            var uav = uavAdm.CurrUAV;
            // Download covers every MagCalib instance, not just the selected one.
            var uobjs = uav.Admin.GetUObjs("MagCalib");
            var link = uav.Link;

            var serInfo = _container.Get<ServiceInfoBox>();
            foreach (var item in uobjs)
            {
                var rsp = await link.DoCmdGetUObj(item);
                // A null reply stops the download with an error and leaves the table as it was.
                // Objects fetched before the failure keep their new values.
                if (rsp == null)
                {
                    serInfo.Error($"{Tr.Get("Parameter")}{Tr.Get("Download")}{Tr.Get("Fail")}");
                    return;
                }
            }
            SetCalibrate(uav.Admin[$"MagCalib[{SelCompassInst}]"]);
            serInfo.Info($"{Tr.Get("Parameter")}{Tr.Get("Download")}{Tr.Get("Success")}");
        }

        public async void Upload()
        {
            var uavAdm = _container.Get<UAVAdmin>();
            var uav = uavAdm.CurrUAV;
            var uobjs = uav.Admin.GetUObjs("MagCalib");
            var link = uav.Link;

            var serInfo = _container.Get<ServiceInfoBox>();
            foreach (var item in uobjs)
            {
                var rsp = await link.DoCmdSetUObj(item);
                // The upload stops at the first reply that is not OK. Instances already sent stay
                // on the aircraft.
                if (rsp != RspCode.OK)
                {
                    serInfo.Error($"{Tr.Get("Parameter")}{Tr.Get("Upload")}{Tr.Get("Fail")}");
                    return;
                }
            }
            serInfo.Info($"{Tr.Get("Parameter")}{Tr.Get("Upload")}{Tr.Get("Success")}");
        }

        public async void Save()
        {
            var uavAdm = _container.Get<UAVAdmin>();
            var curUav = uavAdm.CurrUAV;
            var infoVm = _container.Get<InfoBoxViewModel>();
            if (curUav != null)
            {
                // Saving one field saves the whole MagCalib object that holds it.
                var uobjFieldId = curUav.Admin.FieldId($"MagCalib[{SelCompassInst}].OftX");
                if (uobjFieldId == UInt32.MaxValue)
                {
                    infoVm.Warn($"Invalid MagCalib[{SelCompassInst}].OftX fieldId");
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
        /// Rows 0, 1 and 2 are X, Y and Z, and columns 0, 1 and 2 are offset, diagonal and
        /// off-diagonal; OftY, for example, goes to row 1, column 0.
        /// </summary>
        private void SetCalibrate(UObjBase uobj)
        {
            _caliDataTab.Rows[0][0] = uobj["OftX"];
            _caliDataTab.Rows[0][1] = uobj["DiagX"];
            _caliDataTab.Rows[0][2] = uobj["OffdiagX"];

            _caliDataTab.Rows[1][0] = uobj["OftY"];
            _caliDataTab.Rows[1][1] = uobj["DiagY"];
            _caliDataTab.Rows[1][2] = uobj["OffdiagY"];

            _caliDataTab.Rows[2][0] = uobj["OftZ"];
            _caliDataTab.Rows[2][1] = uobj["DiagZ"];
            _caliDataTab.Rows[2][2] = uobj["OffdiagZ"];
        }
        #endregion
    }
}
