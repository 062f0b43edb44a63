/*
 * Pairs a captured OpenCV image matrix with the device that produced it.
 */
using OpenCvSharp;
using RenveLio.Models.Output;

namespace RenveLio.Models.Events;

public record ImageCapturedEventArgs(DeviceInfo DeviceInfo, Mat Image);
