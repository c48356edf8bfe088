/*
 * Hosts an OpenGL viewport inside a WPF layout as a Win32 child window, and redraws the modelling
 * scene into it on every WPF composition frame. BuildWindowCore creates the window, pixel format,
 * context and both shader programs; OnFrame then calls RenderFrame, which draws into a multisample
 * framebuffer when one is available and resolves it before SwapBuffers. Camera state (_yaw,
 * _pitch, _dist, _target) is shared by rendering, the picking and projection helpers, the mouse
 * handler and presentation mode, which saves and restores it. Table textures built by
 * SetTableMaterial wait in pending fields until the next presentation frame uploads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Silk.NET.OpenGL;

namespace lorveTra;

/// <summary>Hosts a Win32 child window with an OpenGL 3.3 core context.</summary>
public sealed class GlHost : HwndHost {
    /// <summary>
    /// Camera presets applied by SetView: Top looks straight down, the side presets look from -X,
    /// +X and +Y tilted up by SideViewTilt, and Default restores the starting yaw and pitch; all of
    /// them re-fit the grid afterwards.
    /// </summary>
    public enum ViewPreset { Default, Top, Left, Right, Back }

    // --- Win32 plumbing ---------------------------------------------------

    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_CLIPSIBLINGS = 0x04000000;
    private const uint WM_ERASEBKGND = 0x0014;
    private const uint WM_MOUSEMOVE = 0x0200;
    private const uint WM_LBUTTONDOWN = 0x0201;
    private const uint WM_LBUTTONUP = 0x0202;
    private const uint WM_RBUTTONDOWN = 0x0204;
    private const uint WM_RBUTTONUP = 0x0205;
    private const uint WM_MBUTTONDOWN = 0x0207;
    private const uint WM_MBUTTONUP = 0x0208;
    private const uint WM_MOUSEWHEEL = 0x020A;
    /// <summary>
    /// Class style giving each window its own device context, so the DC fetched once in
    /// BuildWindowCore stays valid for SwapBuffers on every frame.
    /// </summary>
    private const uint CS_OWNDC = 0x0020;
    private const string ClassName = "lorveTra.GlViewport";
    /// <summary>
    /// Set after the first RegisterClass; the class is registered once per process and shared by
    /// every host window.
    /// </summary>
    private static bool _classRegistered;

    /// <summary>
    /// Native signature of the window procedure; the single static instance in _wndProc is what
    /// Windows calls back into.
    /// </summary>
    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Mirrors the Win32 window class record field by field; the strings are marshalled as Unicode
    /// to match the Unicode RegisterClass import.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
    }

    /// <summary>
    /// Laid out field for field as the Win32 pixel format record; BuildWindowCore fills only size,
    /// version, flags, type and the color, depth and stencil bit counts, leaving the rest zero.
    /// </summary>
    private struct PIXELFORMATDESCRIPTOR
    {
        public ushort nSize;
        public ushort nVersion;
        public uint dwFlags;
        public byte iPixelType;
        public byte cColorBits;
        public byte cRedBits;
        public byte cRedShift;
        public byte cGreenBits;
        public byte cGreenShift;
        public byte cBlueBits;
        public byte cBlueShift;
        public byte cAlphaBits;
        public byte cAlphaShift;
        public byte cAccumBits;
        public byte cAccumRedBits;
        public byte cAccumGreenBits;
        public byte cAccumBlueBits;
        public byte cAccumAlphaBits;
        public byte cDepthBits;
        public byte cStencilBits;
        public byte cAuxBuffers;
        public byte iLayerType;
        public byte bReserved;
        public uint dwLayerMask;
        public uint dwVisibleMask;
        public uint dwDamageMask;
    }

    private struct POINT
    {
        public int x;
        public int y;
    }

    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClass(ref WNDCLASS wc);
    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint inst, int id);
    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(int exStyle, string cls, string name, int style, int x, int y, int w, int h,
                                              nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out RECT r);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(nint hwnd, ref POINT p);
    [DllImport("user32.dll")]
    private static extern nint SetCapture(nint hwnd);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("gdi32.dll")]
    private static extern int ChoosePixelFormat(nint dc, ref PIXELFORMATDESCRIPTOR pfd);
    [DllImport("gdi32.dll")]
    private static extern bool SetPixelFormat(nint dc, int fmt, ref PIXELFORMATDESCRIPTOR pfd);
    [DllImport("gdi32.dll")]
    private static extern bool SwapBuffers(nint dc);
    /// <summary>
    /// WGL entry points: a context is created on the window's DC, made current before every frame,
    /// and wglGetProcAddress resolves GL functions for Silk.NET.
    /// </summary>
    [DllImport("opengl32.dll")]
    private static extern nint wglCreateContext(nint dc);
    [DllImport("opengl32.dll")]
    private static extern bool wglMakeCurrent(nint dc, nint rc);
    [DllImport("opengl32.dll")]
    private static extern bool wglDeleteContext(nint rc);
    [DllImport("opengl32.dll")]
    private static extern nint wglGetProcAddress(string name);
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vKey);
    /// <summary>
    /// Read together with GetKeyState by ShiftDown: the high bit 0x8000 of either result means the
    /// key is down, so Shift counts as held whether the press has reached this thread's message
    /// queue or only the physical keyboard.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>Whether a Shift key is held down right now.</summary>
    public static bool ShiftDown => ((GetKeyState(0x10) | GetAsyncKeyState(0x10)) & 0x8000) != 0;

    // --- lifetime and state ---------------------------------------------

    private nint _hwnd, _dc, _rc;
    /// <summary>
    /// The Silk.NET binding, created once the context is current; it is null before
    /// BuildWindowCore, which RenderFrame treats as not ready.
    /// </summary>
    private GL? _gl;
    /// <summary>
    /// _program is the lit and flat shader used for almost everything; the grid keeps its own VAO
    /// and VBO because its lines are uploaded once and redrawn every frame.
    /// </summary>
    private uint _program, _gridVao, _gridVbo;
    private int _gridCount;
    /// <summary>
    /// Uniform locations in _program, looked up once in InitGl; uniform values persist across
    /// draws, so each pass must reset uUnlit, uAlpha and any matrix it changed.
    /// </summary>
    private int _mvpLoc, _modelLoc, _colorLoc, _unlitLoc, _selLoc, _alphaLoc, _lightLoc, _useVcLoc, _eyeLoc, _specLoc, _poolLoc;
    /// <summary>
    /// Scratch VAO and buffer reused by every flat-colored overlay draw; callers bind both, then
    /// DrawPoints or a similar helper refills the buffer for each draw.
    /// </summary>
    private uint _ovVao, _ovVbo;
    private uint _texProgram;
    private uint _logoVao, _logoVbo, _logoTex;
    /// <summary>
    /// Uniform locations in _texProgram, the textured-quad shader shared by the logo, the room
    /// backdrop and the table top.
    /// </summary>
    private int _texMvpLoc, _texAlphaLoc, _texTintLoc, _texStageLoc, _texPoolLoc;

    private const float LogoZ = 0.05f;   // barely above the grid plane: clears depth, stays under geometry
    private const float BaseGridHalf = 100f;   // the grid half-size at which the logo has its rest size
    private bool _gridDirty;               // grid lines need re-uploading on the GL thread

    /// <summary>Farthest camera distance, scaled with the grid.</summary>
    private float MaxDistance => 40f * GridHalf;

    /// <summary>How dark the faked contact shadow gets where a hole passes under the body.</summary>
    private const float ContactShade = 0.35f;

    /// <summary>The 3D accessory overlay (transform arrows and rings). Null hides it.</summary>
    public Gizmo? Gizmo { get; set; }

    /// <summary>
    /// Mouse state from HandleMessage: _left tracks the left button for PointerMove, while _orbit
    /// and _pan stay set as long as the right or middle button is held.
    /// </summary>
    private bool _left, _orbit, _pan;
    /// <summary>
    /// _lastX and _lastY hold the previous cursor position so mouse moves become deltas; _frames
    /// counts frames since _fpsStart for the FPS figure.
    /// </summary>
    private int _lastX, _lastY, _frames;

    // Multisample framebuffer the scene renders into (antialiasing), resolved into the window buffer.
    private uint _msFbo, _msColor, _msDepth;
    /// <summary>
    /// Size of the current multisample buffers; -1 makes BeginMultisample create them on the first
    /// frame and again after a failed attempt.
    /// </summary>
    private int _msWidth = -1, _msHeight = -1;
    /// <summary>Elevation of the standard side views, in radians, so they show a little of the top.</summary>
    private const float SideViewTilt = 0.3f;
    /// <summary>The room photo drawn behind presentation views — fixed so screenshots are comparable.</summary>
    private const string RoomImage = "room2.jpg";
    /// <summary>The oak artwork the oak table top is built from.</summary>
    private const string OakTableImage = "wood_table_transparent-v3.png";

    /// <summary>A texture rebuilt on the UI thread, waiting to be uploaded on the GL thread.</summary>
    private byte[]? _pendingTexture;
    /// <summary>
    /// Size of _pendingTexture, read only by UploadTableTexture.
    /// </summary>
    private int _pendingWidth, _pendingHeight;
    /// <summary>
    /// _pendingMirror selects mirrored wrapping; _textureDirty is raised by SetTableMaterial and
    /// cleared by UploadTableTexture, which runs only from DrawPresentationStage, so a material
    /// change waits until the next presentation frame.
    /// </summary>
    private bool _pendingMirror, _textureDirty;
    // Presentation-mode textured stage (material photos).
    private uint _tableTex;
    /// <summary>
    /// Zero until the room photo is loaded on first use by DrawRoomBackground.
    /// </summary>
    private uint _roomTex;
    /// <summary>
    /// Created on first use by DrawTexturedMesh with a five-float layout (position, UV) and
    /// refilled on every textured draw.
    /// </summary>
    private uint _tableVao, _tableVbo;
    /// <summary>
    /// Set once the room photo fails to load, so the load is not retried every frame.
    /// </summary>
    private bool _roomFailed;
    private float _roomAspect = 1f;                    // the room photo's width/height
    /// <summary>
    /// Camera saved when presentation mode starts and put back when it ends; any orbiting done
    /// during presentation is discarded.
    /// </summary>
    private float _savedYaw, _savedPitch, _savedDistance;
    /// <summary>
    /// _stageFloor is the lowest Z of the visible solids, where the table top lies; _stageSize is
    /// the half-width of the table. Both are set by SetPresentationMode.
    /// </summary>
    private float _stageFloor, _stageSize;
    private Vector3 _savedTarget;

    // Presentation view: the camera stays above the table.
    private const float PresentationMinPitch = 0.1f;
    /// <summary>
    /// _stageCenter is the middle of the solids' bounds; _stageTowardCamera is the horizontal unit
    /// vector from the model toward the camera, refreshed every presentation frame so the table and
    /// the light turn with the view.
    /// </summary>
    private Vector3 _stageCenter, _stageTowardCamera;
    /// <summary>
    /// Changed only by SetPresentationMode; while true RenderFrame draws the stage instead of the
    /// grid and overlays, and left clicks are ignored.
    /// </summary>
    public bool PresentationMode { get; private set; }
    /// <summary>
    /// The material last passed to SetTableMaterial; its texture may still be waiting for upload.
    /// </summary>
    public TableMaterial TableMaterial { get; private set; }

    /// <summary>Changes the presentation table's top. The texture is built here (on the UI thread) and
    /// handed to the GL thread, since that is the only thread that owns the context.</summary>
    public void SetTableMaterial(TableMaterial material, string? imagePath = null)
    {
        // Plain leaves pixels null, so the upload deletes any table texture and the table falls
        // back to a flat TableColor fill.
        byte[]? pixels = null;
        int w = 0, h = 0;
        // An Image material needs a path; without one ArgumentException is thrown before any field
        // changes, so the previous material stays in place.
        if (material == TableMaterial.Image)
            pixels = LoadImagePixels(imagePath ?? throw new ArgumentException("An image file is required."), out w, out h);
        else if (material == TableMaterial.Oak)
        {
            // The oak top is composed from the artwork into a 1024-pixel square by
            // TableTextures.OakTop; the other generated materials get 512 pixels.
            byte[] oak = LoadImagePixels(Path.Combine(AppContext.BaseDirectory, "images", OakTableImage), out int iw, out int ih);
            w = h = 1024;
            pixels = TableTextures.OakTop(oak, iw, ih, w);
        }
        else if (material != TableMaterial.Plain)
        {
            w = h = 512;
            pixels = TableTextures.Generate(material, w);
        }
        // These pending fields and the dirty flag are all the render path reads; TableMaterial is
        // set last, once the pixels are ready.
        _pendingTexture = pixels;
        _pendingWidth = w;
        _pendingHeight = h;
        _pendingMirror = material == TableMaterial.Oak;
        _textureDirty = true;
        TableMaterial = material;
    }

    private static byte[] LoadImagePixels(string path, out int w, out int h)
    {
        // OnLoad reads the whole file during EndInit; converting to Bgra32 gives four bytes per
        // pixel in B, G, R, A order, matching the PixelFormat.Bgra uploads, with a stride of w*4
        // (800 bytes for a 200-pixel-wide image).
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        w = converted.PixelWidth;
        h = converted.PixelHeight;
        // checked makes a size that overflows int throw OverflowException, one of the exceptions
        // LoadRoomTexture catches.
        var pixels = new byte[checked(w * h * 4)];
        converted.CopyPixels(pixels, w * 4, 0);
        return pixels;
    }

    /// <summary>Uploads a texture built by SetTableMaterial (GL thread side). The oak top repeats
    /// mirrored so its seams match.</summary>
    private unsafe void UploadTableTexture(GL gl)
    {
        // The flag is cleared and the old texture deleted even when no new pixels wait, so a Plain
        // material leaves _tableTex at 0.
        _textureDirty = false;
        if (_tableTex != 0) gl.DeleteTexture(_tableTex);
        _tableTex = 0;
        byte[]? pixels = _pendingTexture;
        if (pixels == null) return;
        _tableTex = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _tableTex);
        // The rows are packed with no padding, so the unpack alignment is set to one byte.
        gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        fixed (byte* p = pixels)
            gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8,
                          (uint)_pendingWidth, (uint)_pendingHeight, 0, PixelFormat.Bgra, PixelType.UnsignedByte, p);
        // Mipmaps with trilinear minification keep the tiled top smooth where it recedes toward
        // the horizon.
        gl.GenerateMipmap(TextureTarget.Texture2D);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.LinearMipmapLinear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        // Oak tiles mirrored so each repeat meets its neighbour on matching edges; the other
        // textures repeat plainly.
        int wrap = _pendingMirror ? (int)GLEnum.MirroredRepeat : (int)GLEnum.Repeat;
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, wrap);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, wrap);
        // The CPU copy is released once it is on the GPU.
        _pendingTexture = null;
    }

    private unsafe void LoadRoomTexture(GL gl)
    {
        try
        {
            // Any failure from here on lands in the catch below and leaves _roomTex at 0.
            byte[] pixels = LoadImagePixels(Path.Combine(AppContext.BaseDirectory, "images", RoomImage), out int w, out int h);
            uint tex = gl.GenTexture();
            gl.BindTexture(TextureTarget.Texture2D, tex);
            gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            fixed (byte* p = pixels)
                gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)w, (uint)h,
                              0, PixelFormat.Bgra, PixelType.UnsignedByte, p);
            gl.GenerateMipmap(TextureTarget.Texture2D);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.LinearMipmapLinear);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
            gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
            // Texture and aspect are stored only after a complete upload.
            _roomTex = tex;
            _roomAspect = (float)w / h;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or NotSupportedException or InvalidOperationException
                                      or ArgumentException or OverflowException)
        {
            _roomFailed = true; // the plain wall color stands in
        }
    }

    /// <summary>The room photo, cover-cropped to the viewport and drawn behind the stage without stage
    /// lighting.</summary>
    private void DrawRoomBackground(GL gl, Vector4 pool)
    {
        // The photo is loaded on the first draw; after a failure nothing is drawn and the
        // WallColor clear shows instead.
        if (_roomTex == 0 && !_roomFailed) LoadRoomTexture(gl);
        if (_roomTex == 0) return;
        var (width, height) = ClientSize();
        float aspect = (float)width / height;
        // Cover crop: take the part of the photo that matches the viewport aspect and stretch it across
        // the whole backdrop quad.
        float su = 1f, sv = 1f;
        // Example: a 1600x900 viewport (aspect 1.78) over a photo of aspect 1.5 keeps the full
        // width and sv = 1.5 / 1.78 ≈ 0.84 of the height, so v runs from 0.08 to 0.92; a narrower
        // viewport trims the sides instead.
        if (aspect > _roomAspect) sv = _roomAspect / aspect; else su = aspect / _roomAspect;
        float u0 = (1f - su) / 2f, u1 = u0 + su, v0 = (1f - sv) / 2f, v1 = v0 + sv;
        // Full-screen quad in clip space, drawn with the identity matrix.
        var verts = new[]
        {
            new Vector3(-1, -1, 0), new(1, -1, 0), new(1, 1, 0),
            new(-1, -1, 0), new(1, 1, 0), new(-1, 1, 0),
        };
        // The image's first row is its top and maps to v = 0, so the bottom screen corners take
        // v1.
        var uvs = new[]
        {
            new Vector2(u0, v1), new(u1, v1), new(u1, v0),
            new(u0, v1), new(u1, v0), new(u0, v0),
        };
        // Depth test and writes are off so the backdrop covers the whole screen yet leaves the
        // depth buffer clear for everything drawn after it.
        gl.Disable(EnableCap.DepthTest);
        gl.DepthMask(false);
        // stage: false keeps the photo free of the pool lighting; WallColor tints it.
        DrawTexturedMesh(gl, Matrix4x4.Identity, verts, uvs, _roomTex, WallColor, 1f, pool, stage: false);
        gl.DepthMask(true);
        gl.Enable(EnableCap.DepthTest);
    }
    /// <summary>
    /// Tint for the flat table and the generated materials; photo and oak tops ignore it.
    /// </summary>
    public Vector3 TableColor { get; set; } = new(0.55f, 0.36f, 0.22f);
    /// <summary>
    /// Clear color in presentation mode and the tint on the room photo.
    /// </summary>
    public Vector3 WallColor { get; set; } = Vector3.One;

    private void DrawTexturedTable(GL gl, Matrix4x4 vp, Vector3[] floor, Vector3 center, Vector3 right, float tile, Vector4 pool)
    {
        // Each corner gets UVs from its offset along the screen-right and toward-camera axes
        // divided by the tile length; with s = 200 the tile is 100, so a corner 200 units to the
        // right gets u = 2 and the texture repeats twice.
        var uvs = new Vector2[floor.Length];
        for (int i = 0; i < floor.Length; i++)
        {
            var d = floor[i] - center;
            uvs[i] = new(Vector3.Dot(d, right) / tile, Vector3.Dot(d, _stageTowardCamera) / tile);
        }
        // Photo tops are drawn at full value; the other tops take the table tint.
        var tint = TableMaterial is TableMaterial.Oak or TableMaterial.Image
            ? Vector3.One : TableColor;
        // The same pool of light as the mesh shader darkens the table away from the model.
        DrawTexturedMesh(gl, vp, floor, uvs, _tableTex, tint, 1f, pool);
    }
    /// <summary>
    /// Draws a triangle list with _texProgram; verts and uvs are paired by index, so both arrays
    /// must have the same length.
    /// </summary>
    private unsafe void DrawTexturedMesh(GL gl, Matrix4x4 vp, Vector3[] verts, Vector2[] uvs,
                                         uint texture, Vector3 tint, float alpha, Vector4 pool, bool stage = true)
    {
        // The VAO and buffer are created on first use, with five floats per vertex: position then
        // UV.
        if (_tableVao == 0)
        {
            _tableVao = gl.GenVertexArray();
            _tableVbo = gl.GenBuffer();
            gl.BindVertexArray(_tableVao);
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, _tableVbo);
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 5 * sizeof(float), (void*)0);
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 5 * sizeof(float), (void*)(3 * sizeof(float)));
        }
        // Interleaves position and UV into one array for a single upload.
        var interleaved = new float[verts.Length * 5];
        for (int i = 0; i < verts.Length; i++)
        {
            interleaved[i * 5] = verts[i].X; interleaved[i * 5 + 1] = verts[i].Y; interleaved[i * 5 + 2] = verts[i].Z;
            interleaved[i * 5 + 3] = uvs[i].X; interleaved[i * 5 + 4] = uvs[i].Y;
        }
        // Switches to the texture program for this draw only.
        gl.UseProgram(_texProgram);
        gl.UniformMatrix4(_texMvpLoc, 1, false, (float*)&vp);
        gl.Uniform1(_texAlphaLoc, alpha);
        gl.Uniform3(_texTintLoc, tint.X, tint.Y, tint.Z);
        gl.Uniform1(_texStageLoc, stage ? 1 : 0);
        gl.Uniform4(_texPoolLoc, pool.X, pool.Y, pool.Z, pool.W);
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, texture);
        gl.BindVertexArray(_tableVao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _tableVbo);
        // The vertex data is re-uploaded on every call with StreamDraw, so one buffer serves the
        // backdrop and the table in turn.
        fixed (float* p = interleaved)
            gl.BufferData(BufferTargetARB.ArrayBuffer, (uint)(interleaved.Length * sizeof(float)), p, BufferUsageARB.StreamDraw);
        gl.DrawArrays(PrimitiveType.Triangles, 0, (uint)verts.Length);
        // uStage is reset and _program rebound because callers go straight on to set _program's
        // uniforms; DrawLogo relies on uStage being 0.
        gl.Uniform1(_texStageLoc, 0);
        gl.UseProgram(_program);
    }

    /// <summary>The fixed light of the presentation scene: above the stage, toward the camera and off to
    /// one side.</summary>
    private Vector3 PresentationLight =>
        Vector3.Normalize(_stageTowardCamera * 0.4f - new Vector3(-_stageTowardCamera.Y, _stageTowardCamera.X, 0) * 0.5f + Vector3.UnitZ);

    /// <summary>Keeps the presentation camera above the table.</summary>
    private void ClampPresentationCamera()
    {
        _pitch = MathF.Max(_pitch, PresentationMinPitch);          // never looks from below the table
        _target.Z = MathF.Max(_target.Z, _stageFloor);             // and never aims below its top
    }

    public void SetPresentationMode(bool enabled)
    {
        // Calls with the current state are ignored, so the saved camera is never overwritten by
        // the presentation camera.
        if (PresentationMode == enabled) return;
        if (!enabled)
        {
            // Leaving restores the camera exactly as it was before presentation started.
            PresentationMode = false;
            _yaw = _savedYaw;
            _pitch = _savedPitch;
            _dist = _savedDistance;
            _target = _savedTarget;
            return;
        }
        // The camera to restore later is saved before any presentation change.
        _savedYaw = _yaw;
        _savedPitch = _pitch;
        _savedDistance = _dist;
        _savedTarget = _target;

        // The bounds of the visible solids set the stage's center, floor and size.
        var bndMin = new Vector3(float.PositiveInfinity);
        var bndMax = new Vector3(float.NegativeInfinity);
        // Bounds gather every vertex of the visible solids in world space; holes and hidden nodes
        // are left out.
        foreach (var node in Scene.Nodes)
        {
            if (!node.Visible || node.IsHole || node.Mesh == null) continue;
            var m = node.WorldMatrix;
            foreach (var p in node.Mesh.Positions)
            {
                var w = Vector3.Transform(p, m);
                bndMin = Vector3.Min(bndMin, w);
                bndMax = Vector3.Max(bndMax, w);
            }
        }
        // With no visible solid the bounds stay infinite, so a 100 by 100 by 50 box at the origin
        // is used instead.
        if (float.IsPositiveInfinity(bndMin.X))
        {
            bndMin = new Vector3(-50, -50, 0);
            bndMax = new Vector3(50, 50, 50);
        }
        _stageCenter = (bndMin + bndMax) * 0.5f;
        _stageFloor = bndMin.Z;
        // extent is half the bounds' diagonal, at least 1; the stage spans eight extents but never
        // less than BaseGridHalf, so a 40x20x10 model gives extent ≈ 22.9 and a stage size of
        // about 183.
        float extent = MathF.Max(1f, (bndMax - bndMin).Length() * 0.5f);
        _stageSize = MathF.Max(BaseGridHalf, extent * 8f);

        // The table is laid out toward the camera's current yaw.
        _stageTowardCamera = new Vector3(MathF.Cos(_yaw), MathF.Sin(_yaw), 0);
        _pitch = 0.55f;                   // well above the horizon: more table in view all the way round
        _target = _stageCenter;
        // Back away until the model fits the half field of view, narrowed for tall viewports.
        var (sw, sh) = ClientSize();
        // Half of the 45-degree vertical field of view is π/8; when the viewport is taller than
        // wide, tan(π/8) is scaled by width/height to give the narrower horizontal half-angle.
        float vFov = MathF.Atan(MathF.Tan(MathF.PI / 8f) * MathF.Min(1f, (float)sw / sh));
        // extent / sin(angle) is the distance at which a sphere of radius extent just touches the
        // view's edge, and 1.25 adds margin; extent 22.9 in a wide viewport gives 22.9 / 0.383 ×
        // 1.25 ≈ 75.
        _dist = Math.Clamp(extent / MathF.Sin(vFov) * 1.25f, 1f, 4000f);
        PresentationMode = true;
    }

    /// <summary>
    /// Draws the backdrop, the table and the soft shadow, in that order, before RenderFrame draws
    /// the solids; it leaves depth on, depth writes on, blend and stencil off, as the later passes
    /// expect.
    /// </summary>
    private unsafe void DrawPresentationStage(GL gl, Matrix4x4 vp)
    {
        // right is the horizontal screen-right direction, perpendicular to _stageTowardCamera.
        var right = new Vector3(-_stageTowardCamera.Y, _stageTowardCamera.X, 0);
        var center = new Vector3(_stageCenter.X, _stageCenter.Y, _stageFloor);
        float s = _stageSize;
        // The table top: half a size toward the camera, a full size away from it, a size to each side.
        var towardCamera = center - _stageTowardCamera * (s * 0.5f);
        var p1 = center + _stageTowardCamera * s;
        // Two triangles; the same six corners are reused below as the surface that receives the
        // shadow.
        var floor = new[]
        {
            towardCamera - right * s, towardCamera + right * s, p1 + right * s,
            towardCamera - right * s, p1 + right * s, p1 - right * s,
        };
        var ident = Matrix4x4.Identity;
        // One pool of light around the model for the table and the model alike.
        var pool = new Vector4(_stageCenter.X, _stageCenter.Y, s * 0.9f, _stageFloor);
        // Backdrop first: with the depth test off it paints the room behind everything.
        DrawRoomBackground(gl, pool);

        // Mode 3 of the fragment shader multiplies the color by stageLight: 0.3 plus 0.7 times a
        // Gaussian of the distance from the pool center in units of pool.z (0.9s), fading also
        // with height above the floor; one radius out at floor height gives 0.3 + 0.7·e⁻¹ ≈ 0.56.
        gl.UniformMatrix4(_mvpLoc, 1, false, (float*)&vp);
        gl.UniformMatrix4(_modelLoc, 1, false, (float*)&ident);
        gl.Uniform1(_unlitLoc, 3);   // stage lighting
        gl.Uniform1(_useVcLoc, 0);
        gl.Uniform4(_poolLoc, pool.X, pool.Y, pool.Z, pool.W);
        gl.BindVertexArray(_ovVao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _ovVbo);
        // A pending material is uploaded here, the only place that does so.
        if (_textureDirty) UploadTableTexture(gl);
        // Without a texture (Plain) the table is drawn flat in TableColor with the same stage
        // lighting.
        if (_tableTex != 0)
            DrawTexturedTable(gl, vp, floor, center, right, s * 0.5f, pool);
        else
            DrawPoints(gl, TableColor, floor, PrimitiveType.Triangles);

        // Shadow state: blending for the thin dark layers, no depth test so neither the stamped
        // model nor the table quad is hidden, and no depth writes so the solids drawn later still
        // test against the table.
        gl.Enable(EnableCap.StencilTest);
        gl.Enable(EnableCap.Blend);
        gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        gl.DepthMask(false);
        gl.Disable(EnableCap.DepthTest);

        // The presentation light sits above the stage, toward the camera and to the screen-left,
        // so shadows fall away from the viewer to the right.
        var lightDir = PresentationLight;
        const float lift = 0f;
        // Jitter radius is 0.8% of the stage size, e.g. 1.6 units for s = 200.
        float sigma = s * 0.008f;
        var shadowVerts = floor.Select(p => p + Vector3.UnitZ * lift).ToArray();

        // Soft shadow: for each jittered sample, stencil-mark the model projected along the light onto
        // the table, then darken the marked area a little. The overlapping layers blur the edge.
        foreach (var xy in ShadowSamples)
        {
            // Each sample starts from a cleared stencil, so one sample's mark never adds to the
            // next.
            gl.StencilMask(0xFF);
            gl.ClearStencil(0);
            gl.Clear(ClearBufferMask.StencilBufferBit);
            gl.StencilFunc(StencilFunction.Always, 1, 0xFF);
            gl.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Replace);
            // Color writes are off while stamping, so only the stencil changes, whatever shader
            // mode is current.
            gl.ColorMask(false, false, false, false);
            // Projection along the light onto the table plane, shifted by the sample offset.
            var proj = Matrix4x4.Identity;
            // With System.Numerics row vectors, M31 and M32 add z times these factors to x and y,
            // and M33 = 0 drops z: a point at height z slides down the light ray to z = 0. With
            // X/Z = 0.5, a point 10 above the table moves 5 units away from the light.
            proj.M31 = -lightDir.X / lightDir.Z;
            proj.M32 = -lightDir.Y / lightDir.Z;
            proj.M33 = 0;
            // Heights are measured from the table: shift down by the floor, flatten, then shift
            // back up and add the sample's offset.
            var stamp = Matrix4x4.CreateTranslation(0, 0, -_stageFloor) * proj
                      * Matrix4x4.CreateTranslation(xy.X * sigma, xy.Y * sigma, _stageFloor + lift);
            // Only visible non-hole solids cast shadows, the same set that sized the stage.
            foreach (var node in Scene.Nodes)
                if (node.Visible && !node.IsHole && node.Mesh != null) DrawMesh(gl, node, stamp * vp);
            gl.ColorMask(true, true, true, true);

            // The table quad is then drawn in black only where this sample marked the stencil.
            gl.StencilFunc(StencilFunction.Equal, 1, 0xFF);
            gl.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Keep);
            gl.UniformMatrix4(_mvpLoc, 1, false, (float*)&vp);
            gl.UniformMatrix4(_modelLoc, 1, false, (float*)&ident);
            gl.Uniform1(_unlitLoc, 2);
            // Twelve layers at 0.04 darken by at most 1 − 0.96¹² ≈ 0.39 where every sample
            // overlaps; near the edge fewer samples cover, which softens it.
            gl.Uniform1(_alphaLoc, 0.04f);
            gl.BindVertexArray(_ovVao);
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, _ovVbo);
            DrawPoints(gl, Vector3.Zero, shadowVerts, PrimitiveType.Triangles);
        }

        // Restores the state the later passes rely on.
        gl.Disable(EnableCap.StencilTest);
        gl.Disable(EnableCap.Blend);
        gl.Enable(EnableCap.DepthTest);
        gl.DepthMask(true);
        gl.Uniform1(_alphaLoc, 1f);
    }

    /// <summary>Renders the presentation view and saves that frame as a PNG.</summary>
    public void SavePresentationImage(string path)
    {
        // The save check runs before anything is drawn.
        LicenseManager.EnsureCanSave();
        if (!PresentationMode)
            throw new InvalidOperationException("Turn on presentation mode before saving a photo.");
        // The frame is rendered right away and captured before it is swapped.
        RenderFrame(path);
    }

    /// <summary>Reads the backbuffer and writes a PNG. glReadPixels returns rows bottom-up; PNG wants
    /// top-down, so the rows are flipped.</summary>
    private static unsafe void SaveFrame(GL gl, int width, int height, string path)
    {
        // Example: 800x600 gives a stride of 3200 bytes, and GL row 0, the bottom, is copied to
        // row 599.
        int stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        // Reads the finished frame from the default framebuffer, already resolved from the
        // multisample buffer when that is in use.
        fixed (byte* p = pixels)
            gl.ReadPixels(0, 0, (uint)width, (uint)height, PixelFormat.Bgra, PixelType.UnsignedByte, p);
        var flipped = new byte[pixels.Length];
        for (int row = 0; row < height; row++)
            System.Buffer.BlockCopy(pixels, row * stride, flipped, (height - 1 - row) * stride, stride);
        // Bgr32 ignores the fourth byte, so the saved image is opaque whatever alpha the blending
        // left behind.
        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, flipped, stride);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // File.Create replaces an existing file; the stream is closed when the method returns.
        using var file = File.Create(path);
        encoder.Save(file);
    }
    /// <summary>
    /// GPU buffers per mesh, filled by Sync and released by RenderFrame once no scene node refers
    /// to the mesh.
    /// </summary>
    private readonly Dictionary<EditMesh, GpuMesh> _gpu = new();

    /// <summary>
    /// Held in a static field so the delegate whose function pointer is registered with the window
    /// class is never collected.
    /// </summary>
    private static readonly WndProcDelegate _wndProc = StaticWndProc;
    /// <summary>
    /// Routes native window handles to their host; an entry is added after CreateWindowEx and
    /// removed in DestroyWindowCore.
    /// </summary>
    private static readonly Dictionary<nint, GlHost> _hosts = new();
    /// <summary>
    /// Twelve offsets in the unit disk: radius sqrt((i + 0.5) / 12) spaces them evenly by area and
    /// the fixed angle step turns each well away from the last, so the jitter covers the disk
    /// without clumping.
    /// </summary>
    private static readonly Vector2[] ShadowSamples = Enumerable.Range(0, 12).Select(i =>
    {
        float r = MathF.Sqrt((i + 0.5f) / 12f), a = i * 2.39996322972865332f;
        return new Vector2(r * MathF.Cos(a), r * MathF.Sin(a));
    }).ToArray();
    /// <summary>
    /// Half the grid's width; it also scales MaxDistance (40 × GridHalf, so 4000 at the default)
    /// and the logo.
    /// </summary>
    public float GridHalf { get; private set; } = 100f;

    /// <summary>Sets the grid's full width; the lines are re-uploaded and the view re-fitted on the next
    /// frame.</summary>
    public void SetGridSize(float size)
    {
        GridHalf = size / 2f;          // full width of the grid is `size`
        _gridDirty = true;
        _gridFitted = false;           // re-fit against the new boundary
    }
    /// <summary>
    /// Nodes drawn every frame; after a Scene is replaced, GPU buffers of meshes no longer
    /// referenced are freed on the next frame.
    /// </summary>
    public Scene Scene { get; set; } = new();

    /// <summary>
    /// Opacity cap for solids in Transparent mode; a node's own lower Alpha still wins.
    /// </summary>
    public float TransparentOpacity { get; set; } = 0.3f;

    /// <summary>
    /// Sharp edges are drawn only in Transparent mode, and never in Wireframe or presentation.
    /// </summary>
    public bool ShowEdges { get; set; } = true;

    /// <summary>Draws every solid as a wireframe.</summary>
    public bool Wireframe { get; set; }

    /// <summary>Draws the solids see-through.</summary>
    public bool Transparent { get; set; }

    /// <summary>The 2D marquee selection rectangle (client pixels), or null when inactive.</summary>
    public (int X0, int Y0, int X1, int Y1)? Marquee { get; set; }

    /// <summary>Clear color of the viewport.</summary>
    public Vector3 Background { get; set; } = new(0.02f, 0.03f, 0.06f);

    /// <summary>Color of the grid lines.</summary>
    public Vector3 GridColor { get; set; } = new(0.25f, 0.27f, 0.3f);

    /// <summary>Color of the translucent fill under the grid lines.</summary>
    public Vector3 GridFillColor { get; set; } = new(0.18f, 0.18f, 0.18f);

    /// <summary>Whether the grid is drawn.</summary>
    public bool ShowGrid { get; set; } = true;

    /// <summary>Places the grid in the active working plane.</summary>
    public Matrix4x4 GridFrame { get; set; } = Matrix4x4.Identity;

    /// <summary>
    /// Renderer and GL version strings, filled once the context exists.
    /// </summary>
    public string GlInfo { get; private set; } = "";
    /// <summary>
    /// Frames per second averaged over at least one second; FpsUpdated fires after each update.
    /// </summary>
    public double Fps { get; private set; }
    public event Action? FpsUpdated;

    /// <summary>
    /// Camera as spherical coordinates around _target: yaw −π/2 puts the camera on −Y looking
    /// toward +Y, and pitch 0.6 rad raises it about 34 degrees.
    /// </summary>
    private float _yaw = -MathF.PI / 2, _pitch = 0.6f, _dist = 120f;
    private Vector3 _target = Vector3.Zero;
    private DateTime _fpsStart = DateTime.UtcNow;

    /// <summary>
    /// Left-button events in client pixels, raised only outside presentation mode; while the right
    /// or middle button drags the camera, moves are not forwarded.
    /// </summary>
    public event Action<int, int>? PointerDown;
    public event Action<int, int, bool>? PointerMove;   // x, y, leftDown
    public event Action<int, int>? PointerUp;

    /// <summary>Region-drag feedback: world-space polylines drawn on top, and filled triangles.
    /// Null or empty when no region drag is live.</summary>
    public Func<List<(Vector3 color, Vector3[] points)>>? BrushOverlay { get; set; }
    /// <summary>
    /// Triangle lists for the filled areas of a region drag, drawn without depth test.
    /// </summary>
    public Func<List<(Vector3 color, Vector3[] points)>>? FilledOverlay { get; set; }

    /// <summary>Surfaces drawn as translucent fills just in front of the solids.</summary>
    public Func<List<(Vector3 color, Vector3[] points)>>? SurfaceOverlay { get; set; }

    /// <summary>Extra depth-tested lines.</summary>
    public Func<List<(Vector3 color, Vector3[] points)>>? ExtraOverlay { get; set; }

    /// <summary>The working plane's cursor, drawn as a ring in the plane of this transform.</summary>
    public Matrix4x4? PlaneHover { get; set; }

    /// <summary>Where the camera sits.</summary>
    public Vector3 CameraPosition => _target + _dist * new Vector3(
        MathF.Cos(_pitch) * MathF.Cos(_yaw), MathF.Cos(_pitch) * MathF.Sin(_yaw), MathF.Sin(_pitch));

    /// <summary>The camera's rightward screen direction, for sizing click radii in world units.</summary>
    public Vector3 ScreenRight => new(-MathF.Sin(_yaw), MathF.Cos(_yaw), 0);
    /// <summary>
    /// Z is world up; CreateLookAt needs the view direction to differ from it, which is why pitches
    /// elsewhere stay within ±1.55.
    /// </summary>
    private Matrix4x4 View =>
        Matrix4x4.CreateLookAt(_target + _dist * new Vector3(
            MathF.Cos(_pitch) * MathF.Cos(_yaw), MathF.Cos(_pitch) * MathF.Sin(_yaw), MathF.Sin(_pitch)),
            _target, Vector3.UnitZ);

    /// <summary>
    /// 45-degree vertical field of view; the far plane at 1.25 × MaxDistance keeps the target
    /// visible from the farthest zoom, e.g. 5000 for GridHalf 100.
    /// </summary>
    private Matrix4x4 Proj(float aspect) =>
        Matrix4x4.CreatePerspectiveFieldOfView(0.7853982f, aspect, 0.1f, 1.25f * MaxDistance);

    public float CameraDistance => _dist;

    /// <summary>Points the camera along <paramref name="normal"/> (toward the target), with <paramref name="up"/>
    /// as the screen-up hint — used to roll the picture onto a working plane's face.</summary>
    public void ViewAlong(Vector3 normal, Vector3 up, Vector3 target, float distance)
    {
        // Near-vertical normals get separate handling because yaw has no meaning there.
        normal = Vector3.Normalize(normal);
        if (MathF.Abs(normal.Z) > 0.999f)
        {
            // top-down view: yaw from the horizontal component of the screen-up hint
            var h2 = new Vector2(up.X, up.Y);
            // The camera is put on the side opposite the up hint, so the hint reads as screen-up;
            // a vertical hint leaves the yaw unchanged.
            if (h2.LengthSquared() > 1e-6f) _yaw = MathF.Atan2(-h2.Y, -h2.X);
            // ±1.55 instead of ±π/2 keeps the view direction off the Z-up axis CreateLookAt uses.
            _pitch = normal.Z > 0 ? 1.55f : -1.55f;
        }
        else
        {
            // Yaw and pitch place the camera along normal from the target.
            _yaw = MathF.Atan2(normal.Y, normal.X);
            _pitch = Math.Clamp(MathF.Asin(Math.Clamp(normal.Z, -1f, 1f)), -1.55f, 1.55f);
        }
        _target = target;
        _dist = distance;
    }

    /// <summary>Standard view presets (+X right, +Y back, +Z top).</summary>
    public void SetView(ViewPreset preset)
    {
        // Example: h = 0.3 gives side directions such as (±0.955, 0, 0.296), about 17 degrees
        // above the horizon.
        float h = SideViewTilt;
        float cosH = MathF.Cos(h), sinH = MathF.Sin(h);
        switch (preset)
        {
            case ViewPreset.Default:
                // Default keeps the current target and distance, though FitGridToViewport then
                // replaces both.
                _yaw = -MathF.PI / 2; _pitch = 0.6f; break;
            case ViewPreset.Top:
                // Up hint +Y gives yaw −π/2, so +Y points up the screen.
                ViewAlong(Vector3.UnitZ, Vector3.UnitY, Vector3.Zero, _dist); break;
            case ViewPreset.Left:
                ViewAlong(new Vector3(-cosH, 0, sinH), Vector3.UnitZ, Vector3.Zero, _dist); break;
            case ViewPreset.Right:
                ViewAlong(new Vector3(cosH, 0, sinH), Vector3.UnitZ, Vector3.Zero, _dist); break;
            case ViewPreset.Back:
                ViewAlong(new Vector3(0, cosH, sinH), Vector3.UnitZ, Vector3.Zero, _dist); break;
        }
        // Every preset ends with the target and distance chosen by the fit, whatever ViewAlong
        // set.
        FitGridToViewport();   // re-frame the grid for the new direction
    }

    /// <summary>Projects a world-space axis vector into current view space (x right, y up), for
    /// screen-aligned gizmo cursors.</summary>
    public Vector3 ScreenDirection(Vector3 axis) => Vector3.TransformNormal(axis, View);

    /// <summary>Zoom as a normalized position: 1 = closest, 0 = farthest (logarithmic in distance).</summary>
    public float Zoom
    {
        // Example with MaxDistance 4000: distance 1 maps to 1, 4000 to 0, and about 63 (√4000) to
        // 0.5.
        get => 1f - MathF.Log(Math.Clamp(_dist, 1f, MaxDistance)) / MathF.Log(MaxDistance);
        // The setter inverts the getter; values outside 0..1 are clamped first, so the distance
        // stays between 1 and MaxDistance.
        set => _dist = MathF.Exp((1f - Math.Clamp(value, 0f, 1f)) * MathF.Log(MaxDistance));
    }

    /// <summary>The cursor's client-pixel position when it is over the viewport — for hover arrows.</summary>
    public bool TryCursorPixel(out int x, out int y)
    {
        x = y = 0;
        // Both calls must succeed; the position is converted from screen to client pixels.
        if (!GetCursorPos(out var pt) || !ScreenToClient(_hwnd, ref pt)) return false;
        var (width, height) = ClientSize();
        x = pt.x; y = pt.y;
        // Outside the client area it returns false, though x and y still hold the pixel.
        return x >= 0 && y >= 0 && x < width && y < height;
    }

    private (int w, int h) ClientSize()
    {
        GetClientRect(_hwnd, out var r);
        // Sizes are at least 1 so aspect ratios and NDC conversions never divide by zero; a
        // zero-sized client area becomes 1x1.
        return (Math.Max(1, r.right), Math.Max(1, r.bottom));
    }

    public (Matrix4x4 vp, int w, int h) ViewProjection()
    {
        var (w, h) = ClientSize();
        // View times projection in System.Numerics row-vector order: world points are multiplied
        // on the left.
        return (View * Proj((float)w / h), w, h);
    }

    /// <summary>
    /// Ray through a client pixel starting on the near plane, for picking.
    /// </summary>
    public Ray ScreenRay(int x, int y)
    {
        var (w, h) = ClientSize();
        Matrix4x4.Invert(View * Proj((float)w / h), out var inv);
        // Pixel to NDC: x from 0..w maps to −1..1 and y is flipped because pixel rows grow
        // downward; pixel (400, 300) of an 800x600 viewport is (0, 0).
        float nx = 2f * x / w - 1f, ny = 1f - 2f * y / h;
        Vector3 Unproject(float z)
        {
            var v = Vector4.Transform(new Vector4(nx, ny, z, 1), inv);
            return new Vector3(v.X, v.Y, v.Z) / v.W;
        }
        // This projection puts the near plane at depth 0 and the far plane at depth 1.
        var p0 = Unproject(0f);   // near plane point
        var p1 = Unproject(1f);   // far plane point
        return new Ray(p0, Vector3.Normalize(p1 - p0));
    }

    /// <summary>Projects a world point to client pixels, for 2D screen rubber bands. False behind the camera.</summary>
    public bool TryProject(Vector3 p, out Vector2 pixel)
    {
        var (w, h) = ClientSize();
        var clip = Vector4.Transform(new Vector4(p, 1), View * Proj((float)w / h));
        pixel = default;
        // W at or below zero means the point is at or behind the camera, where dividing would
        // mirror it onto the screen.
        if (clip.W <= 1e-6f) return false;
        // NDC to pixel with y flipped: NDC (0, 0) lands at the viewport center.
        pixel = new Vector2((clip.X / clip.W + 1f) * 0.5f * w, (1f - clip.Y / clip.W) * 0.5f * h);
        return true;
    }

    /// <summary>A world-to-client-pixel projector captured once from the current camera, for callers
    /// that project many points; it returns null behind the camera.</summary>
    public Func<Vector3, Vector2?> Projector()
    {
        // Size and matrix are captured once, so the projector keeps the camera of this call and
        // ignores later moves.
        var (w, h) = ClientSize();
        var vp = View * Proj((float)w / h);
        return p =>
        {
            var c = Vector4.Transform(new Vector4(p, 1), vp);
            return c.W <= 1e-6f ? null : new Vector2((c.X / c.W + 1f) * 0.5f * w, (1f - c.Y / c.W) * 0.5f * h);
        };
    }

    /// <summary>Uploads the grid lines, 10 units apart, for the current size.</summary>
    private unsafe void UploadGridLines(GL gl)
    {
        // Lines every 10 units from −10n to +10n; GridHalf 100 gives n = 10, 21 lines per axis and
        // 84 vertices.
        int n = (int)MathF.Round(GridHalf / 10f);
        var lines = new List<float>();

        for (int i = -n; i <= n; i++)
        {
            float v = i * 10f;
            // Six floats per vertex with a zero normal, matching the layout set by SetupAttribs.
            lines.AddRange(new[] { v, -GridHalf, 0f, 0, 0, 0, v, GridHalf, 0f, 0, 0, 0 });
            lines.AddRange(new[] { -GridHalf, v, 0f, 0, 0, 0, GridHalf, v, 0f, 0, 0, 0 });
        }

        // Vertex count: six floats per vertex.
        _gridCount = lines.Count / 6;

        // Refills the buffer the grid VAO already points at, so the VAO needs no new setup when
        // the size changes.
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _gridVbo);
        var ldata = lines.ToArray();
        fixed (float* pl = ldata)
            gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(ldata.Length * sizeof(float)), pl, BufferUsageARB.StaticDraw);
    }

    /// <summary>The grid's four corners on the ground plane, counter-clockwise as seen from above.</summary>
    private Vector3[] GridCorners => new[]
    {
        new Vector3(-GridHalf, -GridHalf, 0),
        new Vector3(GridHalf, -GridHalf, 0),
        new Vector3(GridHalf, GridHalf, 0),
        new Vector3(-GridHalf, GridHalf, 0),
    };

    /// <summary>
    /// Cleared by SetGridSize; RenderFrame fits once the client area is larger than 1x1.
    /// </summary>
    private bool _gridFitted;         // fit once the viewport size is known

    /// <summary>Whether all grid corners lie within <paramref name="margin"/> of the view in clip space.</summary>
    private bool GridFits(float aspect, float margin)
    {
        // margin 0.9 keeps every corner inside 90% of the NDC range on both axes; a corner at or
        // behind the camera fails.
        var vp = View * Proj(aspect);
        foreach (var c in GridCorners)
        {
            var clip = Vector4.Transform(new Vector4(c, 1), vp);
            if (clip.W <= 1e-6f || MathF.Abs(clip.X / clip.W) > margin || MathF.Abs(clip.Y / clip.W) > margin)
                return false;
        }
        return true;
    }

    /// <summary>Frames the grid: slides the target along the viewing direction (a secant search) until
    /// the grid is centered vertically, taking at each step the nearest distance at which the whole grid
    /// still fits.</summary>
    public void FitGridToViewport()
    {
        var (w, h) = ClientSize();
        float aspect = (float)w / h;
        // The target slides along the horizontal viewing direction only, so the grid stays
        // centered left to right.
        var forward = new Vector3(MathF.Cos(_yaw), MathF.Sin(_yaw), 0);
        // Secant seeds: offsets 0 and 10 along forward.
        float lo = 0f, loOffset = GridOffsetAt(aspect, forward, lo);
        float hi = 10f, hiOffset = GridOffsetAt(aspect, forward, hi);
        // At most 12 secant steps, stopping when the offset is under 1e-4 or two offsets are
        // equal, where the secant would divide by zero.
        for (int i = 0; i < 12 && MathF.Abs(hiOffset) > 1e-4f && hiOffset != loOffset; i++)
        {
            // Next guess where the line through the last two (position, offset) pairs crosses
            // zero.
            float s = hi - hiOffset * (hi - lo) / (hiOffset - loOffset);
            lo = hi; loOffset = hiOffset; hi = s; hiOffset = GridOffsetAt(aspect, forward, hi);
        }
        // Re-applies the final estimate so _target and _dist hold its fitted values.
        GridOffsetAt(aspect, forward, hi);
    }

    /// <summary>Fits at target center <c>fwd * s</c>, adjusting the distance as needed, and returns the center's
    /// screen-vertical offset from viewport center (positive = up).</summary>
    private float GridOffsetAt(float aspect, Vector3 fwd, float s)
    {
        // Side effect: _target and _dist are overwritten; callers use this to move the camera.
        _target = fwd * s;
        // 40 halvings of 1..MaxDistance pin the distance far below a unit; hi is the nearest
        // tested distance that fits, or MaxDistance if none did.
        float lo = 1f, hi = MaxDistance;
        for (int i = 0; i < 40; i++)
        {
            _dist = (lo + hi) / 2;
            if (GridFits(aspect, 0.9f)) hi = _dist; else lo = _dist;
        }
        _dist = hi;
        var vp = View * Proj(aspect);
        float minY = float.MaxValue, maxY = float.MinValue;
        foreach (var c in GridCorners)
        {
            var clip = Vector4.Transform(new Vector4(c, 1), vp);
            // Clip-space y over w is a corner's vertical NDC position; the midpoint of the highest
            // and lowest corner is the grid's vertical center.
            float y = clip.Y / clip.W;
            minY = MathF.Min(minY, y); maxY = MathF.Max(maxY, y);
        }
        return (minY + maxY) / 2;
    }

    /// <summary>
    /// Creates the child window and GL context and hooks rendering to WPF's frame loop; HwndHost
    /// calls it when the control is attached.
    /// </summary>
    protected override unsafe HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        var hinst = GetModuleHandle(null);
        // The window class is registered once per process with the shared static window procedure.
        if (!_classRegistered)
        {
            var wc = new WNDCLASS { style = CS_OWNDC, lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = hinst, hCursor = LoadCursor(nint.Zero, 32512), lpszClassName = ClassName };
            RegisterClass(ref wc);
            _classRegistered = true;
        }
        // Created at a nominal 16x16; the host sizes it to its layout slot, and ClientSize is read
        // fresh every frame.
        _hwnd = CreateWindowEx(0, ClassName, "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS,
            0, 0, 16, 16, hwndParent.Handle, nint.Zero, hinst, nint.Zero);
        // Mapped before GL setup so messages from now on reach HandleMessage.
        _hosts[_hwnd] = this;
        _dc = GetDC(_hwnd);

        // 24-bit depth and 8-bit stencil, since the contact and shadow passes need a stencil even
        // when drawing straight to the window.
        var pfd = new PIXELFORMATDESCRIPTOR
        {
            nSize = (ushort)sizeof(PIXELFORMATDESCRIPTOR), nVersion = 1,
            dwFlags = 0x4 | 0x20 | 0x1, iPixelType = 0,
            cColorBits = 32, cDepthBits = 24, cStencilBits = 8,
        };
        SetPixelFormat(_dc, ChoosePixelFormat(_dc, ref pfd), ref pfd);
        // The context is made current on this DC now; RenderFrame makes it current again every
        // frame.
        _rc = wglCreateContext(_dc);
        wglMakeCurrent(_dc, _rc);

        var opengl32 = System.Runtime.InteropServices.NativeLibrary.Load("opengl32.dll");
        _gl = GL.GetApi(name =>
        {
            // Zero, −1 and the small values 1 to 3 are treated as failure and resolved from
            // opengl32.dll's own exports instead, where the GL 1.1 functions live.
            nint p = wglGetProcAddress(name);
            return (p == nint.Zero || (p == -1) || (p == 1) || (p == 2) || (p == 3))
                ? (System.Runtime.InteropServices.NativeLibrary.TryGetExport(opengl32, name, out var exp) ? exp : nint.Zero)
                : p;
        });

        GlInfo = _gl.GetStringS(StringName.Renderer) + " | GL " + _gl.GetStringS(StringName.Version);
        InitGl();
        // From here on WPF calls OnFrame before each composition frame.
        System.Windows.Media.CompositionTarget.Rendering += OnFrame;
        return new HandleRef(this, _hwnd);
    }

    /// <summary>
    /// Builds both shader programs, the grid and overlay vertex arrays and the logo quad; any
    /// compile or link failure throws.
    /// </summary>
    private unsafe void InitGl()
    {
        var gl = _gl!;
        // Normals are rotated by the upper 3x3 of the model matrix, and vP carries the world
        // position for specular and stage lighting.
        const string vs = @"#version 330 core
layout(location=0) in vec3 aPos;
layout(location=1) in vec3 aNormal;
layout(location=2) in vec3 aColor;
uniform mat4 uMvp;
uniform mat4 uModel;
out vec3 vN;
out vec3 vC;
out vec3 vP;
void main(){ vN = mat3(uModel) * aNormal; vC = aColor; vP = (uModel * vec4(aPos,1.0)).xyz; gl_Position = uMvp * vec4(aPos,1.0); }";
        // uUnlit selects the mode: 1 flat opaque, 2 flat with uAlpha, 3 flat times stageLight, 0
        // lit. Lit shading is 45% ambient plus 55% diffuse, back-face normals are flipped so inner
        // walls light too, an optional highlight uses exponent 40, and uSel mixes up to 60% toward
        // orange.
        const string fs = @"#version 330 core
in vec3 vN;
in vec3 vC;
in vec3 vP;
uniform vec3 uColor;
uniform int uUnlit;
uniform int uUseVC;
uniform float uSel;
uniform float uAlpha;
uniform vec3 uLight;
uniform vec3 uEye;
uniform float uSpec;
uniform vec4 uPool;
out vec4 color;
float stageLight(vec3 p){
  vec2 q = (p.xy - uPool.xy) / uPool.z;
  float pool = exp(-q.x*q.x - q.y*q.y) * exp(-0.5*max(p.z - uPool.w, 0.0) / uPool.z);
  return 0.3 + 0.7*pool;
}
void main(){
  if (uUnlit == 1) { color = vec4(uColor, 1.0); return; }
  if (uUnlit == 2) { color = vec4(uColor, uAlpha); return; }
  if (uUnlit == 3) { color = vec4(uColor * stageLight(vP), 1.0); return; }
  vec3 base = uUseVC == 1 ? vC : uColor;
  vec3 n = normalize(vN);
  if (!gl_FrontFacing) n = -n;
  vec3 l = normalize(uLight);
  float d = max(dot(n, l), 0.0);
  vec3 c = base * (0.45 + 0.55*d);
  if (uSpec > 0.0) c += uSpec * pow(max(dot(n, normalize(l + normalize(uEye - vP))), 0.0), 40.0);
  c = mix(c, vec3(1.0,0.6,0.1), uSel * 0.6);
  color = vec4(c, uAlpha);
}";

        // Throws with the driver's log when a shader fails to compile; there is no fallback.
        uint Compile(ShaderType t, string src)
        {
            uint s = gl.CreateShader(t);
            gl.ShaderSource(s, src);
            gl.CompileShader(s);
            gl.GetShader(s, ShaderParameterName.CompileStatus, out int ok);
            if (ok == 0) throw new InvalidOperationException(gl.GetShaderInfoLog(s));
            return s;
        }

        uint vsh = Compile(ShaderType.VertexShader, vs);
        uint fsh = Compile(ShaderType.FragmentShader, fs);
        _program = gl.CreateProgram();
        gl.AttachShader(_program, vsh);
        gl.AttachShader(_program, fsh);
        gl.LinkProgram(_program);
        // A link failure also throws with the driver's log.
        gl.GetProgram(_program, ProgramPropertyARB.LinkStatus, out int linked);
        if (linked == 0) throw new InvalidOperationException(gl.GetProgramInfoLog(_program));
        // Shaders can be deleted once linked; the program keeps them.
        gl.DeleteShader(vsh);
        gl.DeleteShader(fsh);
        _mvpLoc = gl.GetUniformLocation(_program, "uMvp");
        _modelLoc = gl.GetUniformLocation(_program, "uModel");
        _colorLoc = gl.GetUniformLocation(_program, "uColor");
        _unlitLoc = gl.GetUniformLocation(_program, "uUnlit");
        _useVcLoc = gl.GetUniformLocation(_program, "uUseVC");
        _selLoc = gl.GetUniformLocation(_program, "uSel");
        _alphaLoc = gl.GetUniformLocation(_program, "uAlpha");
        _lightLoc = gl.GetUniformLocation(_program, "uLight");
        _eyeLoc = gl.GetUniformLocation(_program, "uEye");
        _specLoc = gl.GetUniformLocation(_program, "uSpec");
        _poolLoc = gl.GetUniformLocation(_program, "uPool");

        // The grid VAO is bound before the upload and attribute setup so both are recorded in it.
        _gridVao = gl.GenVertexArray();
        _gridVbo = gl.GenBuffer();
        gl.BindVertexArray(_gridVao);
        UploadGridLines(gl);
        SetupAttribs(gl);

        // Scratch overlay for per-frame gizmos (vertex format: position, normal).
        _ovVao = gl.GenVertexArray();
        _ovVbo = gl.GenBuffer();
        // The overlay VAO records the overlay buffer with the same six-float layout.
        gl.BindVertexArray(_ovVao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _ovVbo);
        SetupAttribs(gl);

        // Textured-quad program for the presentation-mode stage (backdrop, material table) and the logo.
        const string tvs = @"#version 330 core
layout(location=0) in vec3 aPos;
layout(location=1) in vec2 aUv;
uniform mat4 uMvp;
out vec2 vUv;
out vec3 vP;
void main(){ vUv = aUv; vP = aPos; gl_Position = uMvp * vec4(aPos,1.0); }";
        // stageLight repeats the mesh shader's, so textured and flat stage parts light alike;
        // uStage 0 draws the texture unshaded.
        const string tfs = @"#version 330 core
in vec2 vUv;
in vec3 vP;
uniform sampler2D uTex;
uniform float uAlpha;
uniform vec3 uTint;
uniform int uStage;
uniform vec4 uPool;
out vec4 color;
float stageLight(vec3 p){
  vec2 q = (p.xy - uPool.xy) / uPool.z;
  float pool = exp(-q.x*q.x - q.y*q.y) * exp(-0.5*max(p.z - uPool.w, 0.0) / uPool.z);
  return 0.3 + 0.7*pool;
}
void main(){
  vec4 t = texture(uTex, vUv);
  float shade = uStage == 1 ? stageLight(vP) : 1.0;
  color = vec4(t.rgb * uTint * shade, t.a * uAlpha);
}";
        uint tv = Compile(ShaderType.VertexShader, tvs);
        uint tf = Compile(ShaderType.FragmentShader, tfs);
        _texProgram = gl.CreateProgram();
        gl.AttachShader(_texProgram, tv);
        gl.AttachShader(_texProgram, tf);
        gl.LinkProgram(_texProgram);
        gl.GetProgram(_texProgram, ProgramPropertyARB.LinkStatus, out int tlinked);
        if (tlinked == 0) throw new InvalidOperationException(gl.GetProgramInfoLog(_texProgram));
        gl.DeleteShader(tv);
        gl.DeleteShader(tf);
        _texMvpLoc = gl.GetUniformLocation(_texProgram, "uMvp");
        _texAlphaLoc = gl.GetUniformLocation(_texProgram, "uAlpha");
        _texTintLoc = gl.GetUniformLocation(_texProgram, "uTint");
        _texStageLoc = gl.GetUniformLocation(_texProgram, "uStage");
        _texPoolLoc = gl.GetUniformLocation(_texProgram, "uPool");

        // The logo is optional; without its file the grid is drawn alone.
        _logoTex = LoadLogo(gl, out float logoAspect);
        if (_logoTex != 0)
        {
            // The quad is 100 units wide, its bottom at y = −96 and its height BaseGridHalf × the
            // image's height/width, e.g. 25 units for a 4:1 image; v = 0 is the image's top row.
            float half = 50f;
            float bottom = -96f, top = -96f + BaseGridHalf * logoAspect;
            float[] quad =
            {
                -half, top, LogoZ, 0, 0,
                -half, bottom, LogoZ, 0, 1,
                 half, top, LogoZ, 1, 0,
                 half, bottom, LogoZ, 1, 1,
            };
            _logoVao = gl.GenVertexArray();
            _logoVbo = gl.GenBuffer();
            gl.BindVertexArray(_logoVao);
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, _logoVbo);
            fixed (float* p = quad)
                gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(quad.Length * sizeof(float)), p, BufferUsageARB.StaticDraw);
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 5 * sizeof(float), (void*)0);
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 5 * sizeof(float), (void*)(3 * sizeof(float)));
        }

        gl.Enable(EnableCap.DepthTest);
    }

    /// <summary>Draws positions from the overlay buffer in one flat color.</summary>
    private unsafe void DrawPoints(GL gl, Vector3 color, Vector3[] pts, PrimitiveType prim)
    {
        // Empty lists draw nothing; the caller must have bound _ovVao and _ovVbo and set the
        // matrices and mode.
        if (pts.Length == 0) return;
        var data = new float[pts.Length * 6];
        for (int i = 0; i < pts.Length; i++)
        {
            data[i * 6 + 0] = pts[i].X; data[i * 6 + 1] = pts[i].Y; data[i * 6 + 2] = pts[i].Z;
            // normal stays zero
        }
        gl.Uniform3(_colorLoc, color.X, color.Y, color.Z);
        fixed (float* p = data)
            gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), p, BufferUsageARB.StreamDraw);
        gl.DrawArrays(prim, 0, (uint)pts.Length);
    }

    /// <summary>The edge overlay: only the sharp edges, flat colored, drawn over the shaded faces.
    /// Cached per mesh version — recomputing the angle pass every frame would be wasteful.</summary>
    private readonly Dictionary<EditMesh, (int version, Vector3[] pts)> _edgeCache = new();

    /// <summary>
    /// Called only in Transparent mode with edges on; draws the cached sharp edges of the visible
    /// solids.
    /// </summary>
    private unsafe void DrawEdges(GL gl, Matrix4x4 vp)
    {
        // Meshes seen this frame; cache entries for any others are dropped at the end.
        var seen = new HashSet<EditMesh>();
        gl.PolygonMode(TriangleFace.FrontAndBack, PolygonMode.Fill);
        gl.Uniform1(_unlitLoc, 1);
        gl.BindVertexArray(_ovVao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _ovVbo);
        gl.Enable(EnableCap.DepthTest);
        // Lequal lets lines lying exactly on a face pass the depth test.
        gl.DepthFunc(DepthFunction.Lequal);
        gl.LineWidth(1f);
        var flat = System.Numerics.Matrix4x4.Identity;
        gl.UniformMatrix4(_modelLoc, 1, false, (float*)&flat);
        foreach (var node in Scene.Nodes)
        {
            var mesh = node.Mesh;
            if (mesh == null || !node.Visible || node.IsHole) continue;
            seen.Add(mesh);
            // Edges are recomputed only when the mesh version changes.
            if (!_edgeCache.TryGetValue(mesh, out var entry) || entry.version != mesh.Version)
            {
                Vector3[] pts;
                // If extraction throws, the mesh shows no edges, and the empty list is cached so
                // it is not retried until the mesh changes.
                try { pts = EdgeMods.SharpEdges(mesh).SelectMany(e => new[] { e.A, e.B }).ToArray(); }
                catch (Exception) { pts = Array.Empty<Vector3>(); }
                entry = (mesh.Version, pts);
                _edgeCache[mesh] = entry;
            }
            // Edge points are in mesh space: the node's world matrix goes into the MVP while
            // uModel stays identity.
            var mvp = node.WorldMatrix * vp;
            gl.UniformMatrix4(_mvpLoc, 1, false, (float*)&mvp);
            DrawPoints(gl, new Vector3(0.61f, 0.64f, 0.69f), entry.pts, PrimitiveType.Lines);
        }
        gl.DepthFunc(DepthFunction.Less);     // restore the normal depth test
        foreach (var stale in _edgeCache.Keys.Where(k => !seen.Contains(k)).ToList()) _edgeCache.Remove(stale);
    }

    /// <summary>Colored overlay: section surfaces, extra lines depth-tested, then the transform gizmo,
    /// region-drag feedback and the plane cursor always on top.</summary>
    private unsafe void DrawOverlay(GL gl, Matrix4x4 vp)
    {
        void Draw(Vector3 color, Vector3[] pts, PrimitiveType prim)
        {
            if (pts.Length == 0) return;
            var data = new float[pts.Length * 6];
            for (int i = 0; i < pts.Length; i++)
            {
                data[i * 6 + 0] = pts[i].X; data[i * 6 + 1] = pts[i].Y; data[i * 6 + 2] = pts[i].Z;
                // normal stays zero
            }
            gl.Uniform3(_colorLoc, color.X, color.Y, color.Z);
            fixed (float* p = data)
                gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), p, BufferUsageARB.StreamDraw);
            gl.DrawArrays(prim, 0, (uint)pts.Length);
        }

        // Every overlay source is queried once per frame; the gizmo is rebuilt from the current
        // camera distance.
        var g = Gizmo?.Build(_dist) ?? new();
        var extras = ExtraOverlay?.Invoke() ?? new();
        var filled = FilledOverlay?.Invoke() ?? new();
        var living = BrushOverlay?.Invoke() ?? new();
        var surfaces = SurfaceOverlay?.Invoke() ?? new();
        // With nothing to draw no state is touched.
        if (g.Count == 0 && extras.Count == 0 && filled.Count == 0 && living.Count == 0
            && surfaces.Count == 0 && PlaneHover is null) return;
        gl.PolygonMode(TriangleFace.FrontAndBack, PolygonMode.Fill);
        var flat = Matrix4x4.Identity;
        gl.UniformMatrix4(_mvpLoc, 1, false, (float*)&vp);
        gl.UniformMatrix4(_modelLoc, 1, false, (float*)&flat);
        gl.Uniform1(_unlitLoc, 1);
        gl.Uniform1(_selLoc, 0f);
        gl.BindVertexArray(_ovVao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _ovVbo);
        // Translucent section surfaces first, so the lines and cursors read on top.
        if (surfaces.Count > 0)
        {
            // Blended without depth writes, so surfaces hide neither each other nor the lines
            // drawn after them.
            gl.Enable(EnableCap.DepthTest);
            gl.DepthFunc(DepthFunction.Lequal);
            gl.Enable(EnableCap.Blend);
            gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            gl.DepthMask(false);
            gl.Enable(EnableCap.PolygonOffsetFill);
            gl.PolygonOffset(-1, -1);  // a section lies on a solid's surface: pulled slightly toward the
            gl.Uniform1(_unlitLoc, 2); // camera so it is not lost in the solid's own faces
            gl.Uniform1(_alphaLoc, 0.55f);
            foreach (var (color, pts) in surfaces)
                Draw(color, pts, PrimitiveType.Triangles);
            gl.Uniform1(_alphaLoc, 1f);
            gl.Uniform1(_unlitLoc, 1);
            gl.Disable(EnableCap.PolygonOffsetFill);
            gl.DepthMask(true);
            gl.Disable(EnableCap.Blend);
        }
        // Extra lines are depth-tested with Lequal, so solids hide them but lines on a face still
        // show.
        gl.Enable(EnableCap.DepthTest);
        gl.DepthFunc(DepthFunction.Lequal);
        gl.LineWidth(1.5f);                                   // a notch heavier than the grid's 1px hairlines
        foreach (var (color, pts) in extras)
            Draw(color, pts, PrimitiveType.Lines);
        gl.DepthFunc(DepthFunction.Less);
        gl.Disable(EnableCap.DepthTest);       // gizmo and region feedback always read
        gl.LineWidth(2f);
        foreach (var (color, pts) in g)
            Draw(color, pts, PrimitiveType.Lines);
        // Filled areas of a region drag.
        foreach (var (color, pts) in filled)
            Draw(color, pts, PrimitiveType.Triangles);
        // Rubber-band lines on top.
        gl.LineWidth(2f);
        foreach (var (color, pts) in living)
            Draw(color, pts, PrimitiveType.Lines);
        if (PlaneHover is System.Numerics.Matrix4x4 m)
        {
            const int segments = 48;
            // The radius grows with camera distance so the ring keeps a similar size on screen:
            // 3.6 units at distance 120.
            float r = _dist * 0.03f;
            var ring = new Vector3[segments];
            for (int i = 0; i < segments; i++)
            {
                float a = i * 2f * MathF.PI / segments;
                ring[i] = Vector3.Transform(new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), 0), m);
            }
            gl.LineWidth(3f);
            Draw(new Vector3(1f, 0.54f, 0f), ring, PrimitiveType.LineLoop);
        }
        // Line width is reset for the next frame's grid.
        gl.LineWidth(1f);
    }

    private unsafe void DrawMarquee(GL gl, int w, int h)
    {
        // Pattern-matches the nullable tuple; without a marquee nothing is drawn.
        if (Marquee is not (var x0, var y0, var x1, var y1)) return;
        // Pixel to NDC as in ScreenRay; the lines are drawn with identity matrices straight in
        // clip space.
        Vector3 Ndc(int px, int py) => new(2f * px / w - 1f, 1f - 2f * py / h, 0);
        gl.Disable(EnableCap.DepthTest);
        gl.UseProgram(_program);
        var flat = Matrix4x4.Identity;
        gl.UniformMatrix4(_mvpLoc, 1, false, (float*)&flat);
        gl.UniformMatrix4(_modelLoc, 1, false, (float*)&flat);
        gl.Uniform1(_unlitLoc, 1);
        gl.BindVertexArray(_ovVao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _ovVbo);
        // Four sides as separate line pairs for DrawWidgetLines.
        var pts = new[] { Ndc(x0, y0), Ndc(x1, y0), Ndc(x1, y0), Ndc(x1, y1), Ndc(x1, y1), Ndc(x0, y1), Ndc(x0, y1), Ndc(x0, y0) };
        gl.LineWidth(1f);
        DrawWidgetLines(gl, new Vector3(0.4f, 0.7f, 1f), pts);
        gl.Enable(EnableCap.DepthTest);
    }

    /// <summary>Fakes contact shading where a hole passes through a body: the hole volumes are counted
    /// into the stencil (back faces increment and front faces decrement where they fail the depth test),
    /// and the opaque bodies' surface inside a hole volume is then redrawn translucent black.</summary>
    private void DrawContactShading(GL gl, Matrix4x4 vp)
    {
        // Skipped in wireframe, and below when there are no holes or no opaque bodies.
        if (Wireframe) return;
        // Holes collapsed behind their block are not counted.
        var holes = Scene.Nodes.Where(n => n.Mesh != null && n.Visible && n.IsHole && !Scene.IsHiddenGroupedHole(n)).ToList();
        if (holes.Count == 0) return;
        // Only fully opaque bodies are shaded; they are the ones whose depth the opaque pass
        // wrote.
        var bodies = Scene.Nodes.Where(n => n.Mesh != null && n.Visible && !n.IsHole && n.Alpha >= 1f).ToList();
        if (bodies.Count == 0) return;

        gl.Enable(EnableCap.StencilTest);
        gl.Enable(EnableCap.CullFace);
        gl.DepthFunc(DepthFunction.Less);
        // Depth and color writes are off while counting, so the hole volumes touch only the
        // stencil.
        gl.DepthMask(false);
        gl.ColorMask(false, false, false, false);
        gl.StencilMask(0xFF);
        gl.ClearStencil(0);
        gl.Clear(ClearBufferMask.StencilBufferBit);

        gl.StencilFunc(StencilFunction.Always, 0, 0xFF);
        // Culling front faces draws the back faces: each one hidden behind a body's surface
        // increments the count.
        gl.CullFace(TriangleFace.Front);
        gl.StencilOp(StencilOp.Keep, StencilOp.IncrWrap, StencilOp.Keep);
        foreach (var h in holes) DrawMesh(gl, h, vp);
        gl.CullFace(TriangleFace.Back);
        // Front faces hidden behind the surface then decrement it. A surface inside a hole has the
        // back face behind it (+1) and the front face in front (no change), ending at 1; volumes
        // wholly in front or behind end at 0. Wrapping ops let counts pass below zero and come
        // back.
        gl.StencilOp(StencilOp.Keep, StencilOp.DecrWrap, StencilOp.Keep);
        foreach (var h in holes) DrawMesh(gl, h, vp);
        gl.ColorMask(true, true, true, true);
        gl.Disable(EnableCap.CullFace);

        // Bodies are redrawn in translucent black only where the count is nonzero.
        gl.StencilFunc(StencilFunction.Notequal, 0, 0xFF);
        gl.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Keep);
        gl.Enable(EnableCap.Blend);
        gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        gl.Uniform1(_unlitLoc, 2);
        gl.Uniform3(_colorLoc, 0f, 0f, 0f);
        gl.Uniform1(_alphaLoc, ContactShade);
        gl.Uniform1(_selLoc, 0f);
        gl.DepthFunc(DepthFunction.Lequal);  // redraw exactly over the bodies' own surface
        foreach (var b in bodies) DrawMesh(gl, b, vp);

        // Restores the state the translucent pass expects.
        gl.Disable(EnableCap.Blend);
        gl.Disable(EnableCap.StencilTest);
        gl.DepthFunc(DepthFunction.Less);
        gl.DepthMask(true);
        gl.Uniform1(_unlitLoc, 0);
        gl.Uniform1(_alphaLoc, 1f);
    }
    /// <summary>
    /// Draws a node's triangles with the current shader mode, color and alpha; Sync brings its
    /// buffers up to date first.
    /// </summary>
    private unsafe void DrawMesh(GL gl, SceneNode node, Matrix4x4 vp)
    {
        var gm = Sync(node.Mesh!);
        var model = node.WorldMatrix;
        var mvp = model * vp;
        gl.UniformMatrix4(_mvpLoc, 1, false, (float*)&mvp);
        gl.UniformMatrix4(_modelLoc, 1, false, (float*)&model);
        gl.BindVertexArray(gm.Vao);
        // Uses the 32-bit indices uploaded by Sync.
        gl.DrawElements(PrimitiveType.Triangles, (uint)gm.IndexCount, DrawElementsType.UnsignedInt, (void*)0);
    }

    private static unsafe void SetupAttribs(GL gl)
    {
        gl.EnableVertexAttribArray(0);
        // Six floats per vertex, position then normal; attribute 2 stays disabled, so these draws
        // rely on uUseVC being 0.
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 6 * sizeof(float), (void*)0);
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 6 * sizeof(float), (void*)(3 * sizeof(float)));
    }

    /// <summary>Vertex layout for faces: position, normal, and a per-vertex RGB color (black where the
    /// mesh has none, used with the uUseVC shader flag).</summary>
    private static unsafe void SetupMeshAttribs(GL gl)
    {
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 9 * sizeof(float), (void*)0);
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 9 * sizeof(float), (void*)(3 * sizeof(float)));
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 3, VertexAttribPointerType.Float, false, 9 * sizeof(float), (void*)(6 * sizeof(float)));
    }

    private unsafe GpuMesh Sync(EditMesh mesh)
    {
        var gl = _gl!;
        // First sight of a mesh: buffers are created and the index buffer uploaded once.
        if (!_gpu.TryGetValue(mesh, out var gm))
        {
            gm = new GpuMesh
            {
                Vao = gl.GenVertexArray(),
                Vbo = gl.GenBuffer(),
                Ebo = gl.GenBuffer(),
                IndexCount = mesh.Indices.Length,
                VertexCount = mesh.VertexCount,
                Buffer = new float[mesh.VertexCount * 9],
            };
            gl.BindVertexArray(gm.Vao);
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, gm.Vbo);
            // The vertex buffer is allocated empty and filled by the version check below on first
            // use.
            gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(gm.Buffer.Length * sizeof(float)), (void*)0, BufferUsageARB.DynamicDraw);
            SetupMeshAttribs(gl);
            // Binding the element buffer while the VAO is bound records it in the VAO.
            gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, gm.Ebo);
            fixed (int* pi = mesh.Indices)
                gl.BufferData(BufferTargetARB.ElementArrayBuffer, (nuint)(mesh.Indices.Length * sizeof(int)), pi, BufferUsageARB.StaticDraw);
            _gpu[mesh] = gm;
        }
        // Rebuild vertex data only when the mesh changed.
        if (gm.Version != mesh.Version)
        {
            // Buffer was sized from the vertex count at creation; later versions refill the vertex
            // data only, leaving the index buffer and IndexCount as first uploaded.
            var buf = gm.Buffer;
            var colors = mesh.VertexColors;
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                var p = mesh.Positions[i];
                var n = mesh.Normals[i];
                var vc = colors == null ? Vector3.Zero : colors[i];   // black when the mesh has no vertex colors
                int o = i * 9;
                buf[o + 0] = p.X; buf[o + 1] = p.Y; buf[o + 2] = p.Z;
                buf[o + 3] = n.X; buf[o + 4] = n.Y; buf[o + 5] = n.Z;
                buf[o + 6] = vc.X; buf[o + 7] = vc.Y; buf[o + 8] = vc.Z;
            }
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, gm.Vbo);
            fixed (float* p = buf)
                gl.BufferSubData(BufferTargetARB.ArrayBuffer, 0, (nuint)(buf.Length * sizeof(float)), p);
            // Recording the version skips the rebuild until the mesh changes again.
            gm.Version = mesh.Version;
        }
        return gm;
    }

    /// <summary>
    /// Runs on every WPF composition frame, so the scene is redrawn continuously, not only on
    /// change.
    /// </summary>
    private void OnFrame(object? sender, EventArgs e) => RenderFrame();

    /// <summary>Switches rendering to an MSAA FBO; returns false if unavailable (falls back to the backbuffer).</summary>
    private bool BeginMultisample(GL gl, int w, int h)
    {
        // An empty size means drawing straight to the window.
        if (w < 1 || h < 1) return false;
        // Buffers are rebuilt when the size changes, the old ones deleted first.
        if (_msFbo == 0 || _msWidth != w || _msHeight != h)
        {
            if (_msFbo != 0) { gl.DeleteFramebuffer(_msFbo); gl.DeleteRenderbuffer(_msColor); gl.DeleteRenderbuffer(_msDepth); _msFbo = 0; }
            gl.GetInteger(GLEnum.MaxSamples, out int max);
            // Up to 4 samples; fewer than 2 means no multisampling, and the frame goes to the
            // window's own buffer.
            uint samples = (uint)Math.Min(4, max);
            if (samples < 2) return false;
            _msColor = gl.GenRenderbuffer();
            gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _msColor);
            gl.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, samples, InternalFormat.Rgba8, (uint)w, (uint)h);
            // Depth and stencil share one renderbuffer: the shadow and contact passes need the stencil.
            _msDepth = gl.GenRenderbuffer();
            gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _msDepth);
            gl.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, samples, InternalFormat.Depth24Stencil8, (uint)w, (uint)h);
            _msFbo = gl.GenFramebuffer();
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, _msFbo);
            gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, RenderbufferTarget.Renderbuffer, _msColor);
            gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthStencilAttachment, RenderbufferTarget.Renderbuffer, _msDepth);
            _msWidth = w; _msHeight = h;
            // An incomplete framebuffer is torn down and the size reset to −1, so the next frame
            // tries again.
            if (gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != GLEnum.FramebufferComplete)
            {
                gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0); gl.DeleteFramebuffer(_msFbo); gl.DeleteRenderbuffer(_msColor); gl.DeleteRenderbuffer(_msDepth);
                _msFbo = 0; _msWidth = _msHeight = -1; return false;
            }
        }
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, _msFbo);
        return true;
    }

    private void ResolveMultisample(GL gl, int w, int h)
    {
        gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _msFbo);
        gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);
        // Only color is resolved; depth and stencil are not needed after the scene.
        gl.BlitFramebuffer(0, 0, w, h, 0, 0, w, h, ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    /// <summary>
    /// One full frame, in order: backdrop and stage or grid, opaque solids, contact shading, holes
    /// and translucent solids, grid fill, edges, overlays and marquee, buffer cleanup, resolve,
    /// optional capture, swap.
    /// </summary>
    private unsafe void RenderFrame(string? imagePath = null)
    {
        // Before the context exists a normal frame is skipped, but a capture request throws.
        if (_gl == null || _rc == nint.Zero)
        {
            if (imagePath != null)
                throw new InvalidOperationException("The viewport is not ready to capture.");
            return;
        }
        var gl = _gl;
        // Made current on each frame, so every call below goes to this viewport's context.
        wglMakeCurrent(_dc, _rc);

        // Deferred grid upload requested by SetGridSize.
        if (_gridDirty) { UploadGridLines(gl); _gridDirty = false; }

        var (width, height) = ClientSize();
        // Clamping before the matrices are built keeps pans and presets from showing the table
        // from below.
        if (PresentationMode) ClampPresentationCamera();
        if (!_gridFitted && width > 1 && height > 1)
        {
            FitGridToViewport();
            _gridFitted = true;
        }
        gl.Viewport(0, 0, (uint)width, (uint)height);
        bool offscreen = BeginMultisample(gl, width, height);
        var clear = PresentationMode ? WallColor : Background;
        gl.Enable(EnableCap.DepthTest);
        gl.ClearColor(clear.X, clear.Y, clear.Z, 1f);
        gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

        var view = View;
        var proj = Proj((float)width / height);
        var vp = view * proj;

        gl.UseProgram(_program);
        var toCamera = Vector3.Normalize(CameraPosition - _target);
        var screenRight = new Vector3(-MathF.Sin(_yaw), MathF.Cos(_yaw), 0);
        // This cross product points up the screen: at yaw −π/2 and pitch 0 it is +Z.
        var screenUp = Vector3.Cross(toCamera, screenRight);
        if (PresentationMode) _stageTowardCamera = new Vector3(MathF.Cos(_yaw), MathF.Sin(_yaw), 0);
        // Outside presentation the light follows the camera, lying toward it, above and to the
        // left of the view, so shading reads the same from any angle.
        var light = PresentationMode ? PresentationLight
            : Vector3.Normalize(toCamera * 0.6f + screenUp * 0.7f - screenRight * 0.35f);
        gl.Uniform3(_lightLoc, light.X, light.Y, light.Z);
        gl.Uniform3(_eyeLoc, CameraPosition.X, CameraPosition.Y, CameraPosition.Z);
        // Specular highlights only in presentation.
        gl.Uniform1(_specLoc, PresentationMode ? 0.3f : 0f);

        var identity = Matrix4x4.Identity;
        // GridFrame places the grid in the working plane.
        var gridMvp = GridFrame * vp;
        gl.UniformMatrix4(_mvpLoc, 1, false, (float*)&gridMvp);
        gl.UniformMatrix4(_modelLoc, 1, false, (float*)&identity);
        gl.Uniform3(_colorLoc, GridColor.X, GridColor.Y, GridColor.Z);
        gl.Uniform1(_unlitLoc, 1);
        gl.Uniform1(_selLoc, 0f);
        gl.PolygonMode(TriangleFace.FrontAndBack, PolygonMode.Fill);
        // Filled during the passes and used at the end to free buffers of meshes no longer in the
        // scene.
        var live = new HashSet<EditMesh>();      // meshes referenced this frame
        // Presentation draws its stage instead of the grid.
        if (PresentationMode) DrawPresentationStage(gl, vp);
        else if (ShowGrid)
        {
            gl.BindVertexArray(_gridVao);
            gl.DrawArrays(PrimitiveType.Lines, 0, (uint)_gridCount);
            // Scale 1 at GridHalf 100; doubling the grid doubles the logo.
            DrawLogo(gl, Matrix4x4.CreateScale(GridHalf / BaseGridHalf, GridHalf / BaseGridHalf, 1f) * gridMvp);   // scaled with the grid
        }

        // Lit mode for the solids.
        gl.Uniform1(_unlitLoc, 0);
        gl.PolygonMode(TriangleFace.FrontAndBack, Wireframe && !PresentationMode ? PolygonMode.Line : PolygonMode.Fill);  // presentation always draws filled
        gl.Uniform1(_alphaLoc, 1f);
        // Opaque solids first, then holes and see-through solids blended over them.
        for (int pass = 0; pass < 2; pass++)
        {
            // Between passes: contact shading uses the depth just written by the opaque pass, then
            // blending starts and depth writes stop so translucent things don't hide each other.
            if (pass == 1)
            {
                if (!PresentationMode) DrawContactShading(gl, vp);
                gl.Enable(EnableCap.Blend);
                gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
                gl.DepthMask(false);                 // holes (and alpha<1 nodes) blend over the bodies
            }
            foreach (var node in Scene.Nodes)
            {
                if (node.Mesh == null) continue;
                // Meshes of hidden nodes are recorded too, so their GPU buffers survive while the
                // node is hidden.
                live.Add(node.Mesh);
                // Pass 1 takes holes, every solid when Transparent is on outside presentation, and
                // nodes with Alpha below 1.
                bool hole = node.IsHole || (Transparent && !PresentationMode) || node.Alpha < 1f;
                if (!node.Visible) continue;
                if (PresentationMode && node.IsHole) continue;  // holes are not shown in presentation
                if (Scene.IsHiddenGroupedHole(node)) continue;  // collapsed behind its block
                if (hole != (pass == 1)) continue;
                var gm = Sync(node.Mesh);
                var model = node.WorldMatrix;
                var mvp = model * vp;
                gl.UniformMatrix4(_mvpLoc, 1, false, (float*)&mvp);
                gl.UniformMatrix4(_modelLoc, 1, false, (float*)&model);
                var color = node.IsHole ? new Vector3(0.95f, 0.25f, 0.25f) : node.Color;
                gl.Uniform3(_colorLoc, color.X, color.Y, color.Z);
                gl.Uniform1(_useVcLoc, node.IsHole || node.Mesh.VertexColors == null ? 0 : 1);
                // Holes draw at 0.45; in Transparent mode a solid takes the lower of
                // TransparentOpacity and its own Alpha, otherwise its own Alpha.
                float alpha = node.IsHole ? 0.45f : (Transparent && !PresentationMode ? Math.Min(TransparentOpacity, node.Alpha) : node.Alpha);
                // A translucent solid shows only its front faces, so its far side does not show through.
                bool cullBack = !node.IsHole && (!Transparent || PresentationMode) && node.Alpha < 1f;
                gl.Uniform1(_alphaLoc, alpha);
                gl.Uniform1(_selLoc, 0f);
                // Culling is switched on only around this one draw and off again after it.
                if (cullBack) { gl.Enable(EnableCap.CullFace); gl.CullFace(TriangleFace.Back); }
                gl.BindVertexArray(gm.Vao);
                gl.DrawElements(PrimitiveType.Triangles, (uint)gm.IndexCount, DrawElementsType.UnsignedInt, (void*)0);
                if (cullBack) gl.Disable(EnableCap.CullFace);
            }
        }
        // Restores the defaults the overlays expect.
        gl.DepthMask(true);
        gl.Disable(EnableCap.Blend);
        gl.Uniform1(_alphaLoc, 1f);
        gl.Uniform1(_useVcLoc, 0);
        gl.PolygonMode(TriangleFace.FrontAndBack, PolygonMode.Fill);  // overlays must not follow the wireframe toggle
        if (!PresentationMode && ShowGrid)
        {
            // Translucent fill across the grid's footprint, before the edges and overlays, so gizmo
            // arrows read on top of it.
            var q = GridCorners;
            gl.UniformMatrix4(_mvpLoc, 1, false, (float*)&gridMvp);
            gl.UniformMatrix4(_modelLoc, 1, false, (float*)&identity);
            gl.Uniform1(_unlitLoc, 2);          // translucent flat fill, no lighting
            gl.Uniform1(_alphaLoc, 0.45f);
            gl.Enable(EnableCap.Blend);
            gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            gl.DepthMask(false);
            gl.BindVertexArray(_ovVao);
            gl.BindBuffer(BufferTargetARB.ArrayBuffer, _ovVbo);
            // Corner order 0, 1, 3, 2 makes the triangle strip cover the square with two
            // triangles.
            DrawPoints(gl, GridFillColor, new[] { q[0], q[1], q[3], q[2] }, PrimitiveType.TriangleStrip);
            gl.DepthMask(true);
            gl.Disable(EnableCap.Blend);
            gl.Uniform1(_alphaLoc, 1f);
        }
        // The edge cache is emptied whenever edges are not drawn, so it holds no meshes that have
        // left the scene.
        if (!PresentationMode && Transparent && ShowEdges && !Wireframe) DrawEdges(gl, vp); else _edgeCache.Clear();
        // Overlays and the marquee are hidden in presentation.
        if (!PresentationMode) { DrawOverlay(gl, vp); DrawMarquee(gl, width, height); }

        // Release GPU resources for meshes that no longer exist.
        foreach (var dead in _gpu.Keys.Where(k => !live.Contains(k)).ToList())
        {
            // Deletes the VAO and both buffers before dropping the entry.
            var gm = _gpu[dead];
            gl.DeleteVertexArray(gm.Vao);
            gl.DeleteBuffer(gm.Vbo);
            gl.DeleteBuffer(gm.Ebo);
            _gpu.Remove(dead);
        }

        // Resolved before capture and swap so both see the antialiased frame.
        if (offscreen) ResolveMultisample(gl, width, height);
        // Captures the resolved frame before it is swapped.
        if (imagePath != null) SaveFrame(gl, width, height, imagePath);
        SwapBuffers(_dc);
        // Listeners run after every swap, capture frames included.
        FrameDrawn?.Invoke();
        _frames++;
        var now = DateTime.UtcNow;
        // Example: 75 frames in 1.25 s gives 60 fps, then counting restarts.
        if ((now - _fpsStart).TotalSeconds >= 1)
        {
            Fps = _frames / (now - _fpsStart).TotalSeconds;
            _frames = 0;
            _fpsStart = now;
            FpsUpdated?.Invoke();
        }
    }

    public event Action? FrameDrawn;

    /// <summary>
    /// Messages for a handle not yet in _hosts, such as those sent during CreateWindowEx, get
    /// default handling.
    /// </summary>
    private static nint StaticWndProc(nint hwnd, uint msg, nint wParam, nint lParam) =>
        _hosts.TryGetValue(hwnd, out var host) ? host.HandleMessage(hwnd, msg, wParam, lParam)
                                               : DefWindowProc(hwnd, msg, wParam, lParam);

    private nint HandleMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // Client coordinates from the low and high words; the cast to short keeps them negative
        // when a captured drag leaves the window to the left or top.
        int x = (short)(lParam & 0xFFFF), y = (short)((lParam >> 16) & 0xFFFF);
        switch (msg)
        {
            case WM_ERASEBKGND:
                // Reports the background as erased so Windows does not paint over the GL frame.
                return 1;
            case WM_LBUTTONDOWN:
                if (PresentationMode) return nint.Zero;   // presentation turns by drag only
                // Capture keeps mouse messages coming while a drag leaves the window.
                _left = true; SetCapture(hwnd); PointerDown?.Invoke(x, y); return nint.Zero;
            case WM_LBUTTONUP:
                if (PresentationMode) return nint.Zero;
                _left = false; ReleaseCapture(); PointerUp?.Invoke(x, y); return nint.Zero;
            case WM_RBUTTONDOWN:
                // The press position is stored so the first move gives a true delta.
                _orbit = true; _lastX = x; _lastY = y; SetCapture(hwnd); return nint.Zero;
            case WM_RBUTTONUP:
                _orbit = false; ReleaseCapture(); return nint.Zero;
            case WM_MBUTTONDOWN:
                _pan = true; _lastX = x; _lastY = y; SetCapture(hwnd); return nint.Zero;
            case WM_MBUTTONUP:
                _pan = false; ReleaseCapture(); return nint.Zero;
            case WM_MOUSEMOVE:
                // Deltas are taken on every move, so _lastX and _lastY stay current even when
                // nothing drags.
                int dx = x - _lastX, dy = y - _lastY;
                _lastX = x; _lastY = y;
                if (_orbit)
                {
                    // 0.01 rad per pixel: a 100-pixel drag turns 1 rad, about 57 degrees; pitch
                    // stays within ±1.5 rad, or above PresentationMinPitch in presentation.
                    _yaw -= dx * 0.01f;
                    float minPitch = PresentationMode ? PresentationMinPitch : -1.5f;   // presentation stays above the table
                    _pitch = Math.Clamp(_pitch + dy * 0.01f, minPitch, 1.5f);
                }
                else if (_pan)
                {
                    var screenRight = new Vector3(-MathF.Sin(_yaw), MathF.Cos(_yaw), 0);
                    var dir = new Vector3(
                        MathF.Cos(_pitch) * MathF.Cos(_yaw), MathF.Cos(_pitch) * MathF.Sin(_yaw), MathF.Sin(_pitch));
                    // The cross product points up the screen; the target moves against a
                    // horizontal drag and with a vertical one, so the scene follows the cursor.
                    var screenUp = Vector3.Cross(dir, screenRight);
                    // Pan speed scales with distance: at distance 120 a 10-pixel drag moves 120 ×
                    // 0.002 × 10 = 2.4 units.
                    _target -= screenRight * (dx * _dist * 0.002f);
                    _target += screenUp * (dy * _dist * 0.002f);
                }
                else if (!PresentationMode) PointerMove?.Invoke(x, y, _left);
                return nint.Zero;
            case WM_MOUSEWHEEL:
                // The wheel delta is the signed high word of wParam; each message zooms 10% in or
                // out whatever its size, within 1..MaxDistance.
                short delta = (short)((wParam >> 16) & 0xFFFF);
                _dist = Math.Clamp(_dist * (delta > 0 ? 0.9f : 1.1f), 1f, MaxDistance);
                return nint.Zero;
            default:
                return DefWindowProc(hwnd, msg, wParam, lParam);
        }
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // Unsubscribing first stops RenderFrame from using the context while it is torn down.
        System.Windows.Media.CompositionTarget.Rendering -= OnFrame;
        _hosts.Remove(_hwnd);
        if (_rc != nint.Zero)
        {
            // The context is released from the thread before it is deleted.
            wglMakeCurrent(nint.Zero, nint.Zero);
            wglDeleteContext(_rc);
            _rc = nint.Zero;
        }
        // The DC obtained in BuildWindowCore is released before the window goes.
        if (_dc != nint.Zero) ReleaseDC(_hwnd, _dc);
        DestroyWindow(hwnd.Handle);
    }

    /// <summary>Builds the logo texture from images/lorvetra_horizontal.png; returns 0 when the file is
    /// missing so the grid is simply drawn without it.</summary>
    private static unsafe uint LoadLogo(GL gl, out float aspect)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "images", "lorvetra_horizontal.png");
        aspect = 1f;
        // A missing file gives texture 0 and aspect 1, which InitGl takes as no logo.
        if (!File.Exists(path)) return 0;
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = converted.PixelWidth, h = converted.PixelHeight;
        var pixels = new byte[w * h * 4];
        converted.CopyPixels(pixels, w * 4, 0);
        // aspect here is height over width, the inverse of _roomAspect.
        aspect = (float)h / w;
        uint tex = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, tex);
        fixed (byte* p = pixels)
            gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)w, (uint)h,
                          0, PixelFormat.Bgra, PixelType.UnsignedByte, p);
        // No mipmaps are built here, so plain linear minification is used.
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        return tex;
    }

    /// <summary>Draws the logo quad, its bottom edge at y = -96 on the grid plane, half transparent.
    /// Scaled with the grid by the caller (<c>GridHalf / BaseGridHalf</c>).</summary>
    private unsafe void DrawLogo(GL gl, Matrix4x4 vp)
    {
        if (_logoTex == 0) return;
        gl.UseProgram(_texProgram);
        gl.UniformMatrix4(_texMvpLoc, 1, false, (float*)&vp);
        // Half transparent, with depth writes off so the logo never hides solids drawn after it.
        gl.Uniform1(_texAlphaLoc, 0.5f);
        gl.Uniform3(_texTintLoc, 1f, 1f, 1f);
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _logoTex);
        gl.BindVertexArray(_logoVao);
        gl.Enable(EnableCap.Blend);
        gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        gl.DepthMask(false);
        gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
        gl.DepthMask(true);
        gl.Disable(EnableCap.Blend);
        // Rebinds _program, which RenderFrame goes on using.
        gl.UseProgram(_program);
    }

    /// <summary>Draws line pairs from the overlay buffer in one flat color.</summary>
    private unsafe void DrawWidgetLines(GL gl, Vector3 color, Vector3[] pts)
    {
        // Same six-float layout as DrawPoints, drawn as separate line pairs.
        var data = new float[pts.Length * 6];
        for (int i = 0; i < pts.Length; i++)
        {
            data[i * 6 + 0] = pts[i].X; data[i * 6 + 1] = pts[i].Y; data[i * 6 + 2] = pts[i].Z;
            // normal stays zero
        }
        gl.Uniform3(_colorLoc, color.X, color.Y, color.Z);
        fixed (float* p = data)
            gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof(float)), p, BufferUsageARB.StreamDraw);
        gl.DrawArrays(PrimitiveType.Lines, 0, (uint)pts.Length);
    }

    /// <summary>GPU buffers of one mesh; the vertex data is rebuilt only when the mesh's version changes.</summary>
    private sealed class GpuMesh
    {
        /// <summary>
        /// GL object names of the vertex array, vertex buffer and element buffer.
        /// </summary>
        public uint Vao, Vbo, Ebo;
        public int IndexCount = 0;
        public int VertexCount = 0;
        /// <summary>
        /// −1 until the first vertex upload.
        /// </summary>
        public int Version = -1;
        /// <summary>
        /// CPU staging copy reused for every rebuild, nine floats per vertex.
        /// </summary>
        public float[] Buffer = new float[0];
    }
}
