/*
 * Shows accelerometer calibration values in a three-row table, one row per axis (row 0 X, row 1 Y,
 * row 2 Z), with max, min, bias and scale columns. Download fetches every AccelCalib object from
 * the current UAV over its link, one at a time, and copies the bias and scale of the instance
 * picked in SelAccInst into the table. Upload sends every AccelCalib object back and stops at the
 * first reply that is not OK. The table is built once in the constructor and shared with the view
 * through its DefaultView, so writes to the rows show up without replacing CalibDataView.
 */
using HostShare;
using HostShare.Service;
using HostShare.UAV;
using StyletIoC;
using System;
using System.Collections.Generic;
using System.Data;
using Component.TPLink;
using Component.UObject;
using Stylet;

namespace Calibrator
{
    public class CalAccViewModel : Screen, ICalibrator
	{

        #region Const
        /// <summary>
        /// Standard gravity in m/s².
        /// </summary>
        private const float OneG = 9.80665f;
        #endregion

        #region Define

        private readonly IContainer _container;
        private readonly IWindowManager _winManager;
        /// <summary>
        /// The code reaches cells by position, so column order is part of the contract: 0 max, 1
        /// min, 2 bias, 3 scale.
        /// </summary>
        private readonly DataTable _caliDataTab;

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
        /// Only instances 0 and 1 are offered; the chosen one picks which AccelCalib[n] Download
        /// puts in the table.
        /// </summary>
        private List<int> _allAccInst = new List<int>() { 0, 1 };
        public List<int> AllAccInst
        {
            get { return _allAccInst; }
            set
            {
                if (Equals(AllAccInst, value))
                {
                    return;
                }

                _allAccInst = value;
                this.OnPropertyChanged(nameof(AllAccInst));
            }
        }

        private int _selAccInst = 0;
        public int SelAccInst
        {
            get { return _selAccInst; }
            set
            {
                if (_selAccInst == value)
                {
                    return;
                }

                _selAccInst = value;
                this.OnPropertyChanged(nameof(SelAccInst));
            }
        }

        #endregion

        #region Constructor

        public CalAccViewModel(IContainer container, IWindowManager winManager)
        {
            _container = container;
            _winManager = winManager;

            DisplayName = Tr.Get("Calibration.ACC");
            _caliDataTab = new DataTable();
            // Headings are translated text, so the columns are only ever addressed by index, never
            // by name.
            _caliDataTab.Columns.Add(Tr.Get("MaxValue"));
            _caliDataTab.Columns.Add(Tr.Get("MinValue"));
            _caliDataTab.Columns.Add(Tr.Get("Bias"));
            _caliDataTab.Columns.Add(Tr.Get("Scale"));

            // The three rows start empty (DBNull in every cell) until SetCalibrate or the view
            // fills them.
            _caliDataTab.Rows.Add(_caliDataTab.NewRow());
            _caliDataTab.Rows.Add(_caliDataTab.NewRow());
            _caliDataTab.Rows.Add(_caliDataTab.NewRow());


            CalibDataView = _caliDataTab.DefaultView;

        }


        #endregion

        #region Methods

        /// <summary>
        /// The command handler does not wait for this method; each object is requested only after
        /// the previous reply arrives, and a null reply ends the loop with an error message and no
        /// table update.
        /// </summary>
        public async void Download()
        {
            
            var uavAdm = _container.Get<UAVAdmin>();
            var uav = uavAdm.CurrUAV;
            var uobjs = uav.Admin.GetUObjs("AccelCalib");
            var link = uav.Link;

            var serInfo = _container.Get<ServiceInfoBox>();
            foreach (var item in uobjs)
            {
                var rsp = await link.DoCmdGetUObj(item);
                if (rsp == null)
                {
                    serInfo.Error($"{Tr.Get("Parameter")}{Tr.Get("Download")}{Tr.Get("Fail")}");
                    return;
                }
            }
            // All instances were fetched, but only the selected one is shown; the object is found
            // by its indexed name, e.g. SelAccInst 1 gives "AccelCalib[1]".
            SetCalibrate(uav.Admin[$"AccelCalib[{SelAccInst}]"]);
            serInfo.Info($"{Tr.Get("Parameter")}{Tr.Get("Download")}{Tr.Get("Success")}");
        }

        public async void Upload()
        {
            var uavAdm = _container.Get<UAVAdmin>();
            var uav = uavAdm.CurrUAV;



            var uobjs = uav.Admin.GetUObjs("AccelCalib");
            var link = uav.Link;

            var serInfo = _container.Get<ServiceInfoBox>();
            foreach (var item in uobjs)
            {
                // Sends each object's values as held in the UAV model, in the order GetUObjs
                // returns them; objects after a failed one are not sent.
                var rsp = await link.DoCmdSetUObj(item);
                if (rsp != RspCode.OK)
                {
                    serInfo.Error($"{Tr.Get("Parameter")}{Tr.Get("Upload")}{Tr.Get("Fail")}");
                    return;
                }
            }
            serInfo.Info($"{Tr.Get("Parameter")}{Tr.Get("Upload")}{Tr.Get("Success")}");
        }

        public void Save()
        {
        }

        /// <summary>
        /// Writes only columns 2 (bias) and 3 (scale) of each axis row, leaving any max and min
        /// values as they are.
        /// </summary>
        private void SetCalibrate(UObjBase uobj)
        {
            _caliDataTab.Rows[0][2] = uobj["BiasX"];
            _caliDataTab.Rows[0][3] = uobj["ScaleX"];

            _caliDataTab.Rows[1][2] = uobj["BiasY"];
            _caliDataTab.Rows[1][3] = uobj["ScaleY"];

            _caliDataTab.Rows[2][2] = uobj["BiasZ"];
            _caliDataTab.Rows[2][3] = uobj["ScaleZ"];
        }
        private bool IsDataSampleDone()
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var max = Convert.ToDouble(_caliDataTab.Rows[i][0]);
                    var min = Convert.ToDouble(_caliDataTab.Rows[i][1]);
                    // Values whose magnitude is below float.Epsilon count as zero.
                    if (Math.Abs(max) < float.Epsilon)
                    {
                        return false;
                    }
                    if (Math.Abs(min) < float.Epsilon)
                    {
                        return false;
                    }

                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
