/*
 * ESC calibration screen: Download, Upload and Save do nothing here, and the work is done by
 * commands that each write one field on the current UAV. DoCmdStart sets Actuator.CalibEn to 1,
 * DoCmdSetMaxThr and DoCmdSetMinThr set PilotCmd.Thr to 100 and -100, and DoCmdMotorTest writes a
 * channel number to Actuator.TestCH. Each command looks up the current UAV again when it runs and
 * sends without waiting for a reply.
 */
using Component.TPLink;
using Component.UObject;
using HostShare;
using HostShare.Service;
using HostShare.UAV;
using Stylet;
using StyletIoC;

namespace Calibrator
{
    public class CalESCViewModel : Screen, ICalibrator
    {
        #region Define

        private readonly IContainer _container;
        private readonly IWindowManager _winManager;

        #endregion

        #region Constructor

        public CalESCViewModel(IContainer container, IWindowManager winManager)
        {
            _container = container;
            _winManager = winManager;

            DisplayName = Tr.Get("Calibration.ESC");
        }


        #endregion

        #region Methods

        public void Download()
        {
        }

        public void Upload()
        {
        }

        public void Save()
        {

        }

        /// <summary>
        /// para is a channel number starting at 1, converted to the device's numbering starting at
        /// 0: "1" becomes 0. byte.Parse throws on text that is not a number from 0 to 255, and
        /// because the subtraction is done as an int, "0" gives -1.
        /// </summary>
        public void DoCmdMotorTest(string para)
        {
            var uavAdm = _container.Get<UAVAdmin>();

            var admin = uavAdm.CurrUAV.Admin;

            var fieldId = admin.FieldId("Actuator.TestCH");
            var link = uavAdm.CurrUAV.Link;

            var channel = byte.Parse(para) - 1;

            link.SendCmdSetField(admin, fieldId, channel);
        }

        public bool CanDoCmdStart()
        {
            return true;
        }
        public void DoCmdStart()
        {
            var uavAdm = _container.Get<UAVAdmin>();

            var admin = uavAdm.CurrUAV.Admin;
            var link = uavAdm.CurrUAV.Link;

            var fieldId = admin.FieldId("Actuator.CalibEn");
            link.SendCmdSetField(admin, fieldId, 1);
        }

        public void DoCmdSetMaxThr()
        {
            var uavAdm = _container.Get<UAVAdmin>();

            var admin = uavAdm.CurrUAV.Admin;

            var link = uavAdm.CurrUAV.Link;

            var fieldId = admin.FieldId("PilotCmd.Thr");


            // 100 and -100 are the two throttle ends sent by the max and min commands.
            link.SendCmdSetField(admin, fieldId, 100);

        }
        public void DoCmdSetMinThr()
        {
            var uavAdm = _container.Get<UAVAdmin>();

            var admin = uavAdm.CurrUAV.Admin;

            var link = uavAdm.CurrUAV.Link;

            var fieldId = admin.FieldId("PilotCmd.Thr");


            link.SendCmdSetField(admin, fieldId, -100);
        }

        #endregion
    }
}
