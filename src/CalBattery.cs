/*
 * Scales a calibration factor by the ratio of measured to reported voltage: Calculate returns
 * realBattery / currentVolt × currentScale, so both voltages must use the same unit.
 */
namespace Calibrator {
	public class CalBattery {
		public int CurrentADCIndex { get; private set; }
		public float Scale { get; private set; } = -1;
		private double batteryVolt;						// 当前电池电压
		private float batteryScale;						// 当前电池缩放系数
		public CalBattery(double currentVolt, float currentScale) {
			batteryVolt = currentVolt;					// 设置当前电池电压
			batteryScale = currentScale;				// 设置当前电池缩放系数
		}
		public float Calculate(double realBattery) {	// 计算电池缩放系数
			return (float)(realBattery / batteryVolt * batteryScale);
		}
	}
}
