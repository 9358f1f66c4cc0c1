/*
 * Operation codes; Description attributes carry a text per code, NoP has none and Unknown an empty
 * one.
 */
using System.ComponentModel;

namespace BulletTime.Model
{
	public enum  BaseOperationCode :int
	{
		NoP = 0,

		[Description("")]
		Unknown = 1,
		[Description("TurningCamerasOn")]
		PowerOnCameras = 2,
		[Description("SettingCameraParameters")]
		SetCameraParameters = 3,
		[Description("TurningCamerasOff")]
		PowerOffCameras =  4,  

	}
}
