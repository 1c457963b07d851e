using System;
using BonelabCinematicCamera.Recording;

namespace BonelabCinematicCamera.Rendering;

public sealed partial class LookPreview
{
    /// <summary>
    /// Copy the worker's finished frame into the preview texture and hand the buffers back for the
    /// next request. Runs on the main thread, only in the Ready state.
    /// </summary>
    private unsafe void Upload()
    {
        int bytes = ColorConverter.RequiredRgbaBytes(_width, _height);
        if (_texture == null)
        {
            // The texture was released under the frame; drop the frame and start over.
            _state = Idle;
            return;
        }

        // The texture is RGBA32 at _width x _height, the same layout as _output, so the bytes go
        // across as they are. The pointer overload hands the buffer over without first building
        // an engine-side copy of a managed array on every frame.
        fixed (byte* pixels = _output)
        {
            _texture.LoadRawTextureData((IntPtr)pixels, bytes);
        }

        // No mipmaps, and the CPU copy is kept because the next frame loads into it again.
        _texture.Apply(false, false);
        _hasFrame = true;
        // Idle last: from here Submit may start a request that replaces _output's contents.
        _state = Idle;
    }
}
