/*
 * The user picks a file with OpenImageFile, which only sets ImageFile. SaveThumbnailToCamera
 * builds one buffer, a 12-byte header followed by the image bytes, writes it to the active camera
 * in a single call and shows the status through the manager. RetrieveThumbnailFromCamera reads in
 * two passes: first only the header, to learn the length, then the header and the body. It writes
 * the body to a temp file named after the camera's serial number and the stored extension, and
 * queues the frame that GetFileFrame loads from that file.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalteBex.Mvvm;
using DrataNo;
using Microsoft.Win32;

namespace ZalneNia
{
    /// <summary>
    /// Saves an image to the camera's thumbnail memory and reads it back for display. The
    /// thumbnail holds an image file: its length (4 bytes), its extension (8 ASCII bytes) and
    /// then the file's bytes. The image is either the chosen file or, by default, the displayed
    /// frame's merged image as a 16-bit PNG.
    /// </summary>
    public class ThumbnailCapturePanelViewModel : ObservableProperties
    {
        /// <summary>
        /// 4 bytes of length plus the 8-byte extension field, so the image bytes start at offset 12
        /// in both directions.
        /// </summary>
        private const int THUMBNAIL_HEADER_LENGTH = 12;
        private const int THUMBNAIL_EXTENSION_LENGTH = 8;

        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        private string _ImageFile = String.Empty;

        /// <summary>
        /// The file saved to the camera when "from file" is checked.
        /// </summary>
        public string ImageFile
        {
            get { return _ImageFile; }
            set { SetValue(ref _ImageFile, value); }
        }

        public void OpenImageFile()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "All Files |*|BIN (*.bin)|*.bin|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                "|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                "|PNG Files (*.png)|*.png|RAW (*.raw)|*.raw|RCD (*.rcd)|*.rcd" +
                "|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
            if (dlg.ShowDialog() == true)
            {
                ImageFile = dlg.FileName;
            }
        }

        public void RetrieveThumbnailFromCamera()
        {
            byte[] header = new byte[THUMBNAIL_HEADER_LENGTH];
            int status = fliProCameraManager.ActiveCamera.ReadThumbnail(header.Length, header);
            // The first read fills only the header; the length comes from its first 4 bytes in
            // machine byte order, matching BitConverter.GetBytes in SaveThumbnailToCamera.
            int length = BitConverter.ToInt32(header, 0);
            // Either check alone ends the read, and a length of 0 or below counts as no thumbnail.
            if (status != 0 || length <= 0)
            {
                MessageBox.Show("No Thumbnail could be read from the Camera (status " + status + ").");
                return;
            }

            // The second read asks for the header again plus length bytes, so the image bytes sit
            // at offset 12 of buffer.
            byte[] buffer = new byte[THUMBNAIL_HEADER_LENGTH + length];
            status = fliProCameraManager.ActiveCamera.ReadThumbnail(buffer.Length, buffer);
            if (status != 0)
            {
                MessageBox.Show("No Thumbnail could be read from the Camera (status " + status + ").");
                return;
            }

            // A shorter extension leaves zero bytes in the field, e.g. ".png" fills 4 bytes and 4
            // zeros follow, which TrimEnd removes.
            string extension = Encoding.ASCII.GetString(buffer, 4, THUMBNAIL_EXTENSION_LENGTH).TrimEnd('\0');
            // The temp file keeps the stored extension; FileMode.Create below replaces an earlier
            // thumbnail file of the same camera.
            string fileName = Path.Combine(Path.GetTempPath(), "Thumbnail_" + fliProCameraManager.ActiveCamera.SerialNumber + extension);
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                stream.Write(buffer, THUMBNAIL_HEADER_LENGTH, length);
            }

            FliFrame frame = fliProCameraManager.GetFileFrame(fileName);
            // When GetFileFrame returns null, nothing is queued.
            if (frame != null)
            {
                FliFrameQueue.Instance.InsertFrame(frame);
            }
        }

        public void SaveThumbnailToCamera()
        {
            byte[] data;
            string extension;

            // The tool setting picks the source: the chosen file as it is, or the displayed frame
            // encoded here.
            if (fliProCameraManager.ToolSettings.IsSaveThumbnailToCameraFromFileChecked)
            {
                if (!File.Exists(ImageFile))
                {
                    MessageBox.Show("Please select the Image File to be saved as the Thumbnail.");
                    return;
                }
                data = File.ReadAllBytes(ImageFile);
                // Path.GetExtension keeps the leading dot, e.g. "b.tiff" gives ".tiff".
                extension = Path.GetExtension(ImageFile);
            }
            else
            {
                FliFrame frame = fliProCameraManager.DisplayCamera.GetCurrentFrame();
                // Through ?. a missing displayed frame also gives null, so no frame and no merged
                // pixels both end in the message below.
                ushort[] pixels = frame?.GetPixelArray(FliFrame.FliImageType.Merged);
                if (pixels == null)
                {
                    MessageBox.Show("Please display the frame to be saved as the Thumbnail.");
                    return;
                }
                int width = frame.GetPixelArrayWidth(FliFrame.FliImageType.Merged);
                // Height is pixel count over width, e.g. 2048 pixels at width 64 give 32 rows; the
                // stride is width * 2 because Gray16 takes 2 bytes a pixel.
                BitmapSource bitmap = BitmapSource.Create(width, pixels.Length / width, 96, 96, PixelFormats.Gray16, null, pixels, width * 2);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (MemoryStream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    data = stream.ToArray();
                }
                extension = ".png";
            }

            // The new buffer is zeroed, so an extension shorter than 8 characters leaves zeros
            // after it.
            byte[] buffer = new byte[THUMBNAIL_HEADER_LENGTH + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(buffer, 0);
            // At most 8 characters are written, e.g. ".jpeg" writes 5 bytes; ASCII encoding turns
            // any non-ASCII character into '?'.
            Encoding.ASCII.GetBytes(extension, 0, Math.Min(extension.Length, THUMBNAIL_EXTENSION_LENGTH), buffer, 4);
            data.CopyTo(buffer, THUMBNAIL_HEADER_LENGTH);

            // Status 0 counts as saved; any other value is shown in the status text.
            int status = fliProCameraManager.ActiveCamera.WriteThumbnail(buffer.Length, buffer);
            fliProCameraManager.PublishStatus(status == 0 ? "Thumbnail saved to the Camera" : "Thumbnail not saved, status " + status, false);
        }
    }
}
