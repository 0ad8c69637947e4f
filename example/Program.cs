// The start: does the host's part and no more. With no argument it lists the cameras of every
// factory; with a camera's IP address or serial number it opens that camera, applies the options,
// acquires one image and writes it as a binary PGM.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CameraAPI.Basler;
using CameraAPI.HIK;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using Cognex.Designer.AlignPlus.CameraAPI.Common.CameraProperties;
using Cognex.VisionPro;

static class Program
{
    static readonly AcqFifoFactory[] Factories = { new BaslerAcqFifoFactory(), new HIKAcqFifoFactory() };

    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            List();
            return 0;
        }

        string outPath = "frame.pgm";
        double? exposure = null, brightness = null, contrast = null;
        int[] roi = null;
        for (int i = 1; i < args.Length; i += 2)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (value == null ? null : args[i])
            {
                case "--exposure": exposure = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "--brightness": brightness = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "--contrast": contrast = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "--roi": roi = value.Split(',').Select(int.Parse).ToArray(); break;
                case "--out": outPath = value; break;
                default:
                    Console.Error.WriteLine("Usage: example [IP|SERIAL [--exposure MS] [--brightness F] [--contrast F] [--roi X,Y,W,H] [--out FILE]]");
                    return 2;
            }
        }

        // Builds every (factory, camera) pair and matches args[0] against the serial number, or
        // against the IP address for GigE cameras. A later factory is enumerated only if no
        // earlier one matched. With no match, FirstOrDefault gives the default tuple, whose camera
        // is null.
        var found = Factories.SelectMany(factory => factory.EnumerateCameraDevices().Select(camera => (factory, camera)))
            .FirstOrDefault(entry => entry.camera.SerialNumber == args[0] || (entry.camera as CameraGigEInfo)?.IpAddr == args[0]);
        // A null fifo means that no camera matched or that the factory could not open the matched
        // one; both cases end with exit code 1.
        var fifo = found.camera == null ? null : found.factory.CreateCogAcqFifo(found.camera);
        if (fifo == null)
        {
            Console.Error.WriteLine($"No camera was opened for {args[0]}.");
            return 1;
        }

        // The finally disposes the fifo on every exit, including the early return when no image
        // arrives and any exception from the settings.
        try
        {
            // Settings are applied first and read back afterwards, so the printed values are what
            // the fifo reports and not necessarily what was asked for.
            if (exposure.HasValue) fifo.OwnedExposureParams.Exposure = exposure.Value;
            if (brightness.HasValue) fifo.OwnedBrightnessParams.Brightness = brightness.Value;
            if (contrast.HasValue) fifo.OwnedContrastParams.Contrast = contrast.Value;
            if (roi != null) fifo.OwnedROIParams.SetROIXYWidthHeight(roi[0], roi[1], roi[2], roi[3]);

            Console.WriteLine($"Camera      {found.camera.Manufacturer} {found.camera.Model} {found.camera.SerialNumber}");
            Console.WriteLine($"Exposure    {fifo.OwnedExposureParams.Exposure} ms (at least {fifo.OwnedExposureParams.MinExposure} ms)");
            Console.WriteLine($"Brightness  {fifo.OwnedBrightnessParams.Brightness}");
            Console.WriteLine($"Contrast    {fifo.OwnedContrastParams.Contrast}");
            fifo.OwnedROIParams.GetROIXYWidthHeight(out int x, out int y, out int width, out int height);
            Console.WriteLine($"ROI         ({x}, {y}, {width}, {height})");
            // Limits are printed only when the ROI object derives from CogAcqROIBase.
            if (fifo.OwnedROIParams is CogAcqROIBase limits)
                Console.WriteLine($"ROI limits  x <= {limits.MaxX}, y <= {limits.MaxY}, width {limits.MinWidth}..{limits.MaxWidth}, height {limits.MinHeight}..{limits.MaxHeight}");
            Console.WriteLine($"Connected   {fifo.IsConnected()}");

            // The trigger number is discarded; a null image, or one that is not 8-bit grey, ends
            // with exit code 1.
            if (!(fifo.Acquire(out _) is CogImage8Grey image))
            {
                Console.Error.WriteLine("No image was acquired.");
                return 1;
            }
            WritePgm(image, outPath);
            Console.WriteLine($"Image       {image.Width} x {image.Height}, written to {outPath}");
            return 0;
        }
        finally
        {
            fifo.Dispose();
        }
    }

    static void List()
    {
        foreach (var factory in Factories)
        {
            Console.WriteLine($"{factory.Manufacturer}:");
            foreach (var camera in factory.EnumerateCameraDevices())
            {
                string line = $"  {camera.Type,-10} {camera.SerialNumber,-10} {camera.Model,-13} {camera.Version,-6} {camera.Manufacturer}";
                if (camera is CameraGigEInfo gigE) line += $"  IP {gigE.IpAddr}, subnet {gigE.Subnet}, gateway {gigE.Gateway}";
                if (camera is CameraCamLinkInfo camLink) line += $"  port {camLink.PortId}";
                Console.WriteLine(line);
            }
        }
    }

    /// <summary>
    /// Writes a binary PGM: an ASCII header such as "P5\n640 480\n255\n", then the raw rows. Rows
    /// are copied one at a time because Stride can exceed Width. For example, with a Width of 100
    /// and a Stride of 128, row 2 starts 256 bytes after Scan0, and only its first 100 bytes are
    /// written.
    /// </summary>
    static void WritePgm(CogImage8Grey image, string path)
    {
        using var memory = image.Get8GreyPixelMemory(CogImageDataModeConstants.Read, 0, 0, image.Width, image.Height);
        using var file = File.Create(path);
        file.Write(Encoding.ASCII.GetBytes($"P5\n{image.Width} {image.Height}\n255\n"));
        var row = new byte[image.Width];
        for (int r = 0; r < image.Height; r++)
        {
            Marshal.Copy(memory.Scan0 + r * memory.Stride, row, 0, row.Length);
            file.Write(row);
        }
    }
}
