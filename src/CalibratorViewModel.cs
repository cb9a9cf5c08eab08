/*
 * Hosts the four calibration screens as tabs with one active at a time, and passes the toolbar's
 * Download, Upload and Save commands to the active screen through ICalibrator. The screens are
 * created, and the event subscription made, only when a UAV is current at construction time.
 * Otherwise the list of screens stays empty and OnViewLoaded hides the view and shows a warning.
 */
using HostShare;
using HostShare.Service;
using HostShare.UAV;
using StyletIoC;
using System;
using Stylet;

namespace Calibrator
{
    public class CalibratorViewModel : Conductor<IScreen>.Collection.OneActive, IHandle<IGXEvent>
    {
        private IContainer _container;
        public CalibratorViewModel(IContainer container, IWindowManager winManager)
        {
            DisplayName = Tr.Get("Calibration");
            _container = container;

            var uavAdm = _container.Get<UAVAdmin>();
            if (uavAdm.CurrUAV != null)
            {
                var magVm = new CalMagViewModel(container, winManager);
                var escVm = new CalESCViewModel(container, winManager);
                var accVm = new CalAccViewModel(container, winManager);
                var batVm = new CalBatViewModel(container, winManager);

                // The order of adding sets the tab order: magnetometer, ESC, battery,
                // accelerometer. The magnetometer tab starts active.
                Items.Add(magVm);
                Items.Add(escVm);
                Items.Add(batVm);
                Items.Add(accVm);
                ActiveItem = magVm;

                container.Get<IEventAggregator>().Subscribe(this);
            }
        }

        protected override void OnViewLoaded()
        {
            var uavAdm = _container.Get<UAVAdmin>();
            if (uavAdm is null || uavAdm.CurrUAV is null)
            {
                View.Visibility = System.Windows.Visibility.Hidden;
                _container.Get<InfoBoxViewModel>().Warn("请先联机，再进行此操作！");
            }
        }

        public void Handle(IGXEvent message)
        {
            if (message is UAVSelectEvent)
            {

            }
        }

        public void DoCmdDownload()
        {
            // With no screens or a screen that does not implement ICalibrator, the cast gives null
            // and the command does nothing.
            var cali = ActiveItem as ICalibrator;
            cali?.Download();
        }
        public void DoCmdUpload()
        {
            var cali = ActiveItem as ICalibrator;
            cali?.Upload();
        }
        public void DoCmdSave()
        {
            var cali = ActiveItem as ICalibrator;
            cali?.Save();
        }
    }
}
