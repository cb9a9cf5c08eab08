/*
 * Tests for the calibration screen. Each one builds the screen through a StyletIoC container
 * around a UAVAdmin whose current UAV wraps an Aircraft. It then drives a tab's commands and
 * checks two things: the values the aircraft ends up holding, and the messages written to Console.
 * xUnit creates a new class instance for each test, so every test starts with a fresh aircraft,
 * screen and captured output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Component.UAV;
using Component.UObject;
using HostShare;
using HostShare.Service;
using HostShare.UAV;
using Stylet;
using StyletIoC;
using Xunit;

namespace Calibrator.Tests
{
    /// <summary>
    /// The screen as the host builds it, on the stand-in aircraft. The tests read the messages from Console, so
    /// they stay in one class and run one at a time.
    /// </summary>
    public class CalibratorTests
    {
        /// <summary>
        /// Each test builds its own aircraft, so values written in one test never reach the next.
        /// </summary>
        private readonly Aircraft _aircraft = new Aircraft();
        private readonly UAVAdmin _uavAdmin = new UAVAdmin();
        /// <summary>
        /// Collects everything written to Console after construction; tests search it for "[Warn]",
        /// "[Info]" and "[Error]" messages.
        /// </summary>
        private readonly StringWriter _console = new StringWriter();
        private readonly CalibratorViewModel _screen;

        public CalibratorTests()
        {
            // The UAV must be set before the screen is built, because a UAVAdmin with no current
            // UAV yields a screen with no tabs.
            _uavAdmin.CurrUAV = new UAV(_aircraft);
            _screen = Start(_uavAdmin);
            // Redirected after Start, so only messages from the test body are captured.
            Console.SetOut(_console);
        }

        private static CalibratorViewModel Start(UAVAdmin uavAdmin)
        {
            var container = new Container();
            container.Bind(uavAdmin);
            container.Bind(new InfoBoxViewModel());
            container.Bind(new ServiceInfoBox());
            container.Bind<IEventAggregator>(new EventAggregator());
            container.Bind<IWindowManager>(new WindowManager());
            // The container resolves the type given by the plug-in's ViewMode, and its
            // dependencies come from the instances bound above.
            return (CalibratorViewModel)container.Get(new PlugIn().ViewMode);
        }

        /// <summary>
        /// Reads from the aircraft's Current set, not from the host's copy in CurrUAV.Admin, so
        /// asserts see what actually reached the aircraft.
        /// </summary>
        private UObjBase Device(string name) => _aircraft.Current[name];

        private T Activate<T>() where T : class, IScreen
        {
            // Single throws if the tab type is missing or appears twice.
            _screen.ActiveItem = _screen.Items.OfType<T>().Single();
            return (T)_screen.ActiveItem;
        }

        [Fact]
        public void ScreenHoldsTheFourTabsOnlyWithAnAircraft()
        {
            Assert.Equal(new[] { "Calibration.MAG", "Calibration.ESC", "Calibration.BAT", "Calibration.ACC" },
                _screen.Items.Select(tab => tab.DisplayName));
            Assert.IsType<CalMagViewModel>(_screen.ActiveItem);
            // Without a current UAV the screen gets no tabs at all.
            Assert.Empty(Start(new UAVAdmin()).Items);

            // ObjectDictionary is static, so removing BatSetting affects every Aircraft created
            // afterwards; the finally block puts the entry back at its old index.
            var batSetting = Aircraft.ObjectDictionary.FindIndex(meta => meta.TypeName == "BatSetting");
            var batSettingMeta = Aircraft.ObjectDictionary[batSetting];
            Aircraft.ObjectDictionary.RemoveAt(batSetting);
            try
            {
                var screen = Start(new UAVAdmin { CurrUAV = new UAV(new Aircraft()) });
                // With no BatSetting type, the battery tab lists no instances.
                Assert.Empty(screen.Items.OfType<CalBatViewModel>().Single().AllBatInst);
            }
            finally
            {
                Aircraft.ObjectDictionary.Insert(batSetting, batSettingMeta);
            }
        }

        [Fact]
        public async Task MagSamplesAreFittedToASphereAndUploaded()
        {
            // Points spread over the ellipsoid centred at (10, -20, 5) with semi-axes 60, 40, 50.
            var samples = new List<float[]>();
            for (var i = 0; i < 200; i++)
            {
                // Evenly spaced cosines combined with a golden-angle step in phi spread the 200
                // points roughly uniformly over the surface.
                var theta = Math.Acos(1 - 2 * (i + 0.5) / 200);
                var phi = i * 2.39996;
                samples.Add(new[]
                {
                    (float)(10 + 60 * Math.Sin(theta) * Math.Cos(phi)),
                    (float)(-20 + 40 * Math.Sin(theta) * Math.Sin(phi)),
                    (float)(5 + 50 * Math.Cos(theta)),
                });
            }
            samples.ForEach(_aircraft.MagSamples.Enqueue);
            var mag = Activate<CalMagViewModel>();

            mag.DoCmdStartSample();
            // Polls for up to 1000 × 10 ms = 10 s until all 200 samples have been taken.
            for (var wait = 0; wait < 1000 && mag.SampleCount < samples.Count; wait++)
            {
                await Task.Delay(10);
            }
            mag.DoCmdStopSample();
            // Gives the stopped sampling time to finish before Calc reads the samples.
            await Task.Delay(100);
            mag.DoCmdCalc();
            _screen.DoCmdUpload();

            var calib = Device("MagCalib[0]");
            float F(string field) => (float)calib[field];
            Assert.Equal(-10, F("OftX"), 0.01);
            Assert.Equal(20, F("OftY"), 0.01);
            Assert.Equal(-5, F("OftZ"), 0.01);
            // The first cell of the view shows the same text as the uploaded OftX.
            Assert.Equal(calib["OftX"].ToString(), mag.CalibDataView[0][0]);
            var lengths = samples.Select(s =>
            {
                // Applies the offset, then the symmetric matrix built from three diagonal and
                // three off-diagonal terms.
                double x = s[0] + F("OftX"), y = s[1] + F("OftY"), z = s[2] + F("OftZ");
                var cx = F("DiagX") * x + F("OffdiagX") * y + F("OffdiagY") * z;
                var cy = F("OffdiagX") * x + F("DiagY") * y + F("OffdiagZ") * z;
                var cz = F("OffdiagY") * x + F("OffdiagZ") * y + F("DiagZ") * z;
                return Math.Sqrt(cx * cx + cy * cy + cz * cz);
            }).ToList();
            // A correct fit maps every point onto a sphere, so the corrected lengths may differ by
            // at most 0.1% of their mean.
            Assert.InRange(lengths.Max() - lengths.Min(), 0, lengths.Average() * 1e-3);
        }

        [Fact]
        public void MagCalcWithoutSamplesOrWithOneWarnsAndKeepsMagCalib()
        {
            var mag = Activate<CalMagViewModel>();
            // With no samples at all, Calc only warns.
            mag.DoCmdCalc();
            Assert.Contains("[Warn] CalibrationFail", _console.ToString());

            // Stopped at once, the sampling takes one reading, from which the fit's square roots give NaN.
            _console.GetStringBuilder().Clear();
            _aircraft.MagSamples.Enqueue(new[] { 12.5f, -30.25f, 40.125f });
            mag.DoCmdStartSample();
            mag.DoCmdStopSample();
            mag.DoCmdCalc();
            Assert.Contains("[Warn] CalibrationFail", _console.ToString());
            // After both failures the host's MagCalib[0] still holds only zeros.
            Assert.All(_uavAdmin.CurrUAV.Admin["MagCalib[0]"].Member.Values, value => Assert.Equal(0f, value));
        }

        [Fact]
        public void EscCommandsReachTheAircraft()
        {
            var esc = Activate<CalESCViewModel>();

            // Motor "3" is stored as channel 2, so the string is one-based and TestCH is
            // zero-based.
            esc.DoCmdMotorTest("3");
            Assert.Equal((sbyte)2, Device("Actuator")["TestCH"]);
            esc.DoCmdStart();
            Assert.Equal((byte)1, Device("Actuator")["CalibEn"]);
            esc.DoCmdSetMaxThr();
            Assert.Equal((sbyte)100, Device("PilotCmd")["Thr"]);
            esc.DoCmdSetMinThr();
            Assert.Equal((sbyte)-100, Device("PilotCmd")["Thr"]);
        }

        [Fact]
        public void BatScaleIsCalculatedAndUploadedToTheVoltAdc()
        {
            Device("Battery[0]")["Volt"] = 11000;
            Device("BatSetting[0]")["VoltADC"] = 2;
            Device("ADCSetting[2]")["Scale"] = 1000;
            var bat = Activate<CalBatViewModel>();

            _screen.DoCmdDownload();
            // A raw Volt of 11000 is shown as 11, so the reading is divided by 1000.
            Assert.Equal(11f, bat.CurVolt);
            Assert.Equal(1000f, bat.OldScale);
            bat.RealVolt = 12;
            bat.CalculationScale();
            // The new scale is 1000 × 12 / 11 ≈ 1090.9.
            Assert.Equal(1090.9, bat.NewScale, 0.1);
            // Supplies the "y" answer to the confirmation that the upload reads from Console.
            Console.SetIn(new StringReader("y\n"));
            _screen.DoCmdUpload();

            // Stored as the ushort 1090, so the fraction is dropped; Saved shows that the upload
            // also saves the value.
            Assert.Equal((ushort)1090, Device("ADCSetting[2]")["Scale"]);
            Assert.Equal((ushort)1090, _aircraft.Saved["ADCSetting[2]"]["Scale"]);
            // Only the ADC named by VoltADC (2) changes.
            Assert.Equal((ushort)0, Device("ADCSetting[0]")["Scale"]);
        }

        [Fact]
        public void BatUploadToAnUnknownAdcWarnsAndWritesNothing()
        {
            // There is no ADCSetting[7], so the upload cannot find the field.
            Device("BatSetting[0]")["VoltADC"] = 7;
            var bat = Activate<CalBatViewModel>();
            _screen.DoCmdDownload();
            bat.NewScale = 500;

            _screen.DoCmdUpload();

            Assert.Contains("[Warn] Invalid ADCSetting[7].Scale fieldId", _console.ToString());
            Assert.All(_aircraft.Current.GetUObjs("ADCSetting"), adc => Assert.Equal((ushort)0, adc["Scale"]));
        }

        [Fact]
        public void BatDownloadFromAnOfflineAircraftWarnsThatTheBatteryWasNotRead()
        {
            // Offline, the download cannot read the battery and prints this warning instead.
            _aircraft.Online = false;
            Activate<CalBatViewModel>();

            _screen.DoCmdDownload();

            Assert.Contains("[Warn] 获取参数失败！", _console.ToString());
        }

        [Fact]
        public void AccDownloadShowsTheSelectedInstanceAndUploadWritesTheAircraft()
        {
            string[] fields = { "BiasX", "BiasY", "BiasZ", "ScaleX", "ScaleY", "ScaleZ" };
            for (var i = 0; i < fields.Length; i++)
            {
                // Instance 1 gets the biases 0.5, 1.5 and 2.5 and the scales 3.5, 4.5 and 5.5.
                Device("AccelCalib[1]")[fields[i]] = i + 0.5f;
            }
            var acc = Activate<CalAccViewModel>();
            acc.SelAccInst = 1;

            _screen.DoCmdDownload();
            for (var row = 0; row < 3; row++)
            {
                // Row r shows bias r in column 2 and scale r in column 3; e.g. row 1 shows "1.5"
                // and "4.5".
                Assert.Equal((row + 0.5f).ToString(), acc.CalibDataView[row][2]);
                Assert.Equal((row + 3.5f).ToString(), acc.CalibDataView[row][3]);
            }
            Assert.Contains("[Info] ParameterDownloadSuccess", _console.ToString());

            // Edits the host's copy of instance 0; after upload the aircraft holds it, although
            // instance 1 is selected.
            _uavAdmin.CurrUAV.Admin["AccelCalib[0]"]["BiasX"] = 2.5f;
            _screen.DoCmdUpload();
            Assert.Equal(2.5f, Device("AccelCalib[0]")["BiasX"]);
        }

        [Fact]
        public void AccUploadToAnOfflineAircraftFailsAndWritesNothing()
        {
            _aircraft.Online = false;
            _uavAdmin.CurrUAV.Admin["AccelCalib[0]"]["BiasX"] = 2.5f;

            // Calls the tab's Upload directly, without going through the screen's command.
            Activate<CalAccViewModel>().Upload();

            Assert.Contains("[Error] ParameterUploadFail", _console.ToString());
            Assert.Equal(0f, Device("AccelCalib[0]")["BiasX"]);
        }
    }
}
