/*
 * Creates a windowless Direct3D 11 device and immediate context on one chosen GPU and drives both
 * only through raw COM vtable calls, to run GPU test workloads. The constructor finds the adapter
 * by LUID and creates the device. It then caches a delegate for each device and context method it
 * uses, and allocates a 32-byte control buffer, a 32-byte scene constant buffer and three
 * timestamp queries that live until Dispose. Compute work goes through cached compiled shaders,
 * DispatchKernel and staging-buffer copies. 3D passes go through CreateOffscreenRenderTarget,
 * Setup3DPipeline, DrawInstanced3D and a staging readback. Every resource read-back copies into a
 * staging resource and then does a blocking Map, which also serves as the wait for the GPU; failed
 * HRESULTs go through CheckHr, which marks the device lost and tells the shared GpuSafetyGuard
 * when the code is a device-removal code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CydaLio.Shaders;

namespace CydaLio.Services
{
    /// <summary>
    /// Bộ thiết bị D3D11 không tạo cửa sổ cho card cần kiểm tra. Mọi giao diện COM
    /// được gọi qua con trỏ bảng vtable.
    /// </summary>
    public sealed class D3D11TestDevice : IDisposable
    {
        /// <summary>
        /// DXGI format and primitive topology enum values; the 3-control-point patch list is the
        /// topology to pass to Setup3DPipeline when a hull and a domain shader are bound.
        /// </summary>
        public const uint DXGI_FORMAT_R8G8B8A8_UNORM = 28u;
        public const uint DXGI_FORMAT_D24_UNORM_S8_UINT = 45u;
        public const uint D3D11_PRIMITIVE_TOPOLOGY_TRIANGLELIST = 4u;
        public const uint D3D11_PRIMITIVE_TOPOLOGY_3_CONTROL_POINT_PATCHLIST = 35u;

        /// <summary>
        /// Adapter this device was created for; FeatureLevel holds "11.1" or "11.0" depending on
        /// what D3D11CreateDevice granted.
        /// </summary>
        public GpuAdapterInfo Adapter { get; }
        public string FeatureLevel { get; }
        /// <summary>
        /// Sticky lost-device flag, set only by CheckIfTdr and never cleared; once true, CheckHr
        /// turns every later failure into a GpuTdrException carrying LastTdrHResult.
        /// </summary>
        public bool IsDeviceLost { get; private set; }
        public int LastTdrHResult { get; private set; }

        /// <summary>
        /// UAV over the 32-byte control buffer, for callers to put in a DispatchKernel UAV array;
        /// SetCtrlWords fills that buffer and ReadCtrlWords reads it back.
        /// </summary>
        public nint CtrlUav => _ctrlUav;
        /// <summary>
        /// Device and immediate context; every cached delegate below receives one of these as its
        /// self pointer, and Dispose releases the context before the device.
        /// </summary>
        private nint _dev, _ctx;
        /// <summary>
        /// Timestamp-disjoint query and the two timestamp queries that bracket the work in
        /// MeasureGpuMs; any zero handle switches that method to wall-clock timing.
        /// </summary>
        private nint _queryDisjoint, _queryStart, _queryEnd;
        /// <summary>
        /// Control buffer (DEFAULT usage, UAV bind), its read/write staging twin and the UAV over
        /// it; the one staging buffer carries data in both directions for SetCtrlWords and
        /// ReadCtrlWords.
        /// </summary>
        private nint _ctrlBuf, _ctrlStaging, _ctrlUav;

        // Các tài nguyên đồ họa 3D (3D Core Rendering States)
        // 3D Graphics Rendering Resources (Lưu trạng thái kết xuất thực tế)
        private nint _sceneCb = IntPtr.Zero;
        /// <summary>
        /// UpdateSceneConstants maps this staging buffer for writing and then copies it into
        /// _sceneCb, because _sceneCb has no CPU access.
        /// </summary>
        private nint _sceneCbStaging = IntPtr.Zero;
        /// <summary>
        /// Rasterizer, blend and sampler states are created lazily by Ensure3DStatesInitialized; a
        /// nonzero handle means the object already exists, and Dispose releases each through
        /// ReleaseCom.
        /// </summary>
        private nint _rasterStateNoCull = IntPtr.Zero;
        private nint _blendStateAlpha = IntPtr.Zero;
        private nint _anisoSampler16x = IntPtr.Zero;

        /// <summary>
        /// Receives every detected device-removal event through RecordTdr.
        /// </summary>
        private readonly GpuSafetyGuard _safety;

        /// <summary>
        /// Device methods resolved once in the constructor from fixed vtable slots; each call
        /// passes _dev as its first argument.
        /// </summary>
        private readonly CreateBufferFn _createBuffer;
        private readonly CreateTexture2DFn _createTex2D;
        private readonly CreateSrvFn _createSrv;
        private readonly CreateUavFn _createUav;
        private readonly CreateRtvFn _createRtv;
        private readonly CreateDsvFn _createDsv;
        private readonly CreateVsFn _createVs;
        private readonly CreateGsFn _createGs;
        private readonly CreatePsFn _createPs;
        private readonly CreateHsFn _createHs;
        private readonly CreateDsFn _createDs;
        private readonly CreateCsFn _createCs;
        private readonly CreateBlendStateFn _createBlendState;
        private readonly CreateRasterizerStateFn _createRasterState;
        private readonly CreateSamplerStateFn _createSamplerState;
        private readonly CreateQueryFn _createQuery;
        private readonly CheckMsaaQualityFn _checkMsaaQuality;
        private readonly GetDeviceRemovedReasonFn _getRemovedReason;

        /// <summary>
        /// Immediate-context methods, also resolved once from fixed vtable slots of _ctx; the
        /// delegate types decide how arrays and structs are marshalled.
        /// </summary>
        private readonly SetConstantBuffersFn _vsSetCb, _psSetCb;
        private readonly SetShaderResourcesFn _psSetSrv;
        private readonly SetShaderFn _psSetShader;
        private readonly SetSamplersFn _psSetSamplers;
        private readonly SetShaderFn _vsSetShader;
        private readonly MapFn _map;
        private readonly UnmapFn _unmap;
        private readonly DrawInstancedFn _drawInstanced;
        private readonly SetConstantBuffersFn _gsSetCb;
        private readonly SetShaderFn _gsSetShader;
        private readonly IaSetTopologyFn _iaSetTopology;
        private readonly SetShaderResourcesFn _vsSetSrv;
        private readonly QueryBeginFn _begin;
        private readonly QueryEndFn _end;
        private readonly QueryGetDataFn _getData;
        private readonly OmSetRenderTargetsFn _omSetRenderTargets;
        private readonly OmSetBlendStateFn _omSetBlendState;
        private readonly DispatchFn _dispatch;
        private readonly RsSetStateFn _rsSetState;
        private readonly RsSetViewportsFn _rsSetViewports;
        private readonly CopyResourceFn _copy;
        private readonly ClearRtvFn _clearRtv;
        private readonly ClearDsvFn _clearDsv;
        private readonly ResolveSubresourceFn _resolveSubresource;
        private readonly SetShaderFn _hsSetShader;
        private readonly SetConstantBuffersFn _hsSetCb;
        private readonly SetShaderFn _dsSetShader;
        private readonly SetConstantBuffersFn _dsSetCb;
        private readonly CsSetUavsFn _setUavs;
        private readonly CsSetShaderFn _setShader;
        private readonly FlushFn _flush;

        /// <summary>
        /// Managed mirror of the DXGI adapter description filled by GetDesc1. Only the LUID fields
        /// are compared, and the fixed 128-character string keeps the later fields at their native
        /// offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DXGI_ADAPTER_DESC1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;
            public uint VendorId, DeviceId, SubSysId, Revision;
            public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
            public uint LuidLow;
            public int LuidHigh;
            public uint Flags;
        }
        /// <summary>
        /// Used only by the constructor; the interface id passed in selects IDXGIFactory1.
        /// </summary>
        [DllImport("dxgi.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);
        /// <summary>
        /// Takes an explicit adapter, driver type, feature level list and SDK version, and returns
        /// the device, the granted feature level and the immediate context.
        /// </summary>
        [DllImport("d3d11.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
            int[] levels, uint numLevels, uint sdk, out nint device, out int level, out nint context);

        public D3D11TestDevice(GpuAdapterInfo adapter, GpuSafetyGuard safety)
        {
            Adapter = adapter;
            _safety = safety;

            // Interface id of IDXGIFactory1, which is needed because FindAdapterByLuid calls
            // EnumAdapters1 and only that interface has it.
            Guid iidFactory = new("770aae78-f26f-4dba-a829-253c83d1b387");
            int hr = CreateDXGIFactory1(ref iidFactory, out nint factory);
            if (hr != 0 || factory == IntPtr.Zero)
                throw new InvalidOperationException($"Không khởi tạo được DXGI (mã 0x{hr:X8}).");

            // Declared outside the try so the finally can release whatever adapter reference was
            // obtained, including none.
            nint targetAdapter = IntPtr.Zero;
            try
            {
                targetAdapter = FindAdapterByLuid(factory, adapter);
                if (targetAdapter == IntPtr.Zero)
                    throw new InvalidOperationException($"Không tìm thấy card đồ họa có LUID {adapter.LuidKey} ({adapter.Name}).");

                // Feature levels 11.1 and 11.0 in D3D_FEATURE_LEVEL encoding. Driver type 0
                // (unknown) is the value D3D11 requires when an explicit adapter is passed, flags
                // 0 asks for no debug layer, and 7 is the D3D11 SDK version.
                int[] levels = [0xB100, 0xB000];
                hr = D3D11CreateDevice(targetAdapter, 0, IntPtr.Zero, 0, levels, (uint)levels.Length, 7, out _dev, out int flReturned, out _ctx);
                if (hr != 0) // Dự phòng chạy FL_11_0 khi phần cứng chưa nhận 11.1
                    hr = D3D11CreateDevice(targetAdapter, 0, IntPtr.Zero, 0, new[] { 0xB000 }, 1, 7, out _dev, out flReturned, out _ctx);
                if (hr != 0)
                    throw new InvalidOperationException($"Không tạo được thiết bị D3D11 trên {adapter.Name} (mã 0x{hr:X8}).");
                // Example: a granted level of 0xB000 is below 0xB100, so FeatureLevel becomes
                // "11.0".
                FeatureLevel = flReturned >= 0xB100 ? "11.1" : "11.0";
            }
            finally
            {
                // The local adapter and factory references are dropped on success and on failure
                // alike; only _dev and _ctx are kept.
                Release(targetAdapter);
                Release(factory);
            }

            // Ánh xạ đúng các vị trí trong vtable ID3D11Device/ID3D11DeviceContext của D3D SDK.
            _createBuffer = Fn<CreateBufferFn>(_dev, 3);
            _createTex2D = Fn<CreateTexture2DFn>(_dev, 5);
            _createSrv = Fn<CreateSrvFn>(_dev, 7);
            _createUav = Fn<CreateUavFn>(_dev, 8);
            _createRtv = Fn<CreateRtvFn>(_dev, 9);
            _createDsv = Fn<CreateDsvFn>(_dev, 10);
            _createVs = Fn<CreateVsFn>(_dev, 12);
            _createGs = Fn<CreateGsFn>(_dev, 13);
            _createPs = Fn<CreatePsFn>(_dev, 15);
            _createHs = Fn<CreateHsFn>(_dev, 16);
            _createDs = Fn<CreateDsFn>(_dev, 17);
            _createCs = Fn<CreateCsFn>(_dev, 18);
            _createBlendState = Fn<CreateBlendStateFn>(_dev, 20);
            _createRasterState = Fn<CreateRasterizerStateFn>(_dev, 22);
            _createSamplerState = Fn<CreateSamplerStateFn>(_dev, 23);
            _createQuery = Fn<CreateQueryFn>(_dev, 24);
            _checkMsaaQuality = Fn<CheckMsaaQualityFn>(_dev, 30);
            _getRemovedReason = Fn<GetDeviceRemovedReasonFn>(_dev, 39);

            // Context slots follow the same scheme on ID3D11DeviceContext, from the vertex-shader
            // setters near the start up to Flush at slot 111.
            _vsSetCb = Fn<SetConstantBuffersFn>(_ctx, 7);
            _psSetSrv = Fn<SetShaderResourcesFn>(_ctx, 8);
            _psSetShader = Fn<SetShaderFn>(_ctx, 9);
            _psSetSamplers = Fn<SetSamplersFn>(_ctx, 10);
            _vsSetShader = Fn<SetShaderFn>(_ctx, 11);
            _map = Fn<MapFn>(_ctx, 14);
            _unmap = Fn<UnmapFn>(_ctx, 15);
            _psSetCb = Fn<SetConstantBuffersFn>(_ctx, 16);
            _drawInstanced = Fn<DrawInstancedFn>(_ctx, 21);
            _gsSetCb = Fn<SetConstantBuffersFn>(_ctx, 22);
            _gsSetShader = Fn<SetShaderFn>(_ctx, 23);
            _iaSetTopology = Fn<IaSetTopologyFn>(_ctx, 24);
            _vsSetSrv = Fn<SetShaderResourcesFn>(_ctx, 25);
            _begin = Fn<QueryBeginFn>(_ctx, 27);
            _end = Fn<QueryEndFn>(_ctx, 28);
            _getData = Fn<QueryGetDataFn>(_ctx, 29);
            _omSetRenderTargets = Fn<OmSetRenderTargetsFn>(_ctx, 33);
            _omSetBlendState = Fn<OmSetBlendStateFn>(_ctx, 35);
            _dispatch = Fn<DispatchFn>(_ctx, 41);
            _rsSetState = Fn<RsSetStateFn>(_ctx, 43);
            _rsSetViewports = Fn<RsSetViewportsFn>(_ctx, 44);
            _copy = Fn<CopyResourceFn>(_ctx, 47);
            _clearRtv = Fn<ClearRtvFn>(_ctx, 50);
            _clearDsv = Fn<ClearDsvFn>(_ctx, 53);
            _resolveSubresource = Fn<ResolveSubresourceFn>(_ctx, 57);
            _hsSetShader = Fn<SetShaderFn>(_ctx, 60);
            _hsSetCb = Fn<SetConstantBuffersFn>(_ctx, 62);
            _dsSetShader = Fn<SetShaderFn>(_ctx, 64);
            _dsSetCb = Fn<SetConstantBuffersFn>(_ctx, 66);
            _setUavs = Fn<CsSetUavsFn>(_ctx, 68);
            _setShader = Fn<CsSetShaderFn>(_ctx, 69);
            _flush = Fn<FlushFn>(_ctx, 111);

            // Vùng điều khiển dùng UAV thuần (bắt buộc với D3D11.0), đồng bộ bằng sao chép.
            CreateDefaultUavBuffer(32, out _ctrlBuf, out _ctrlUav);
            _ctrlStaging = CreateStagingBuffer(32, readWrite: true);

            // Bộ đệm hằng số Scene (32 byte) luôn tồn tại và cập nhật mỗi khung
            var sceneCbDesc = new BufferDesc { ByteWidth = 32, Usage = 0, BindFlags = 4, CPUAccessFlags = 0 };
            CheckHr(_createBuffer(_dev, ref sceneCbDesc, IntPtr.Zero, out _sceneCb), "CreateSceneCB");
            _sceneCbStaging = CreateStagingBuffer(32, readWrite: true);

            // The HRESULTs of these three query creations are not checked; MeasureGpuMs checks the
            // handles for zero instead.
            var qd = new QueryDesc { Query = 3 /*timestamp disjoint*/ };
            var qt = new QueryDesc { Query = 2 /*timestamp*/ };
            _createQuery(_dev, ref qd, out _queryDisjoint);
            _createQuery(_dev, ref qt, out _queryStart);
            _createQuery(_dev, ref qt, out _queryEnd);
        }

        // Đúng chỉ số trong IDXGIFactory1 của DXGI SDK: EnumAdapters=7, EnumAdapters1=12, IDXGIAdapter::GetDesc=8, IDXGIAdapter1::GetDesc1=10.
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumAdapters1Fn(nint self, uint index, out nint adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDesc1Fn(nint self, out DXGI_ADAPTER_DESC1 desc);

        /// <summary>
        /// Walks the factory's adapters in order and returns the first one whose LUID equals the
        /// target's. On the way, the adapter at position target.Index is kept as a fallback and
        /// returned if no LUID matches; zero means neither was found. The caller owns the returned
        /// reference and must release it, and every other enumerated adapter is released here.
        /// </summary>
        private static nint FindAdapterByLuid(nint factory, GpuAdapterInfo target)
        {
            var enumAdapters1 = Fn<EnumAdapters1Fn>(factory, 12);

            nint currentMatch = IntPtr.Zero;
            uint idx = 0;
            while (true)
            {
                // EnumAdapters1 fails once the index passes the last adapter, which ends the loop.
                if (enumAdapters1(factory, idx, out nint item) != 0 || item == IntPtr.Zero)
                    break;
                
                var desc1 = Fn<GetDesc1Fn>(item, 10);
                // An adapter whose GetDesc1 fails is released and can be neither the match nor the
                // fallback.
                if (desc1(item, out var descData1) == 0)
                {
                    if (descData1.LuidLow == target.LuidLow && descData1.LuidHigh == target.LuidHigh)
                    {
                        // The held fallback is no longer needed once a LUID match is found, so its
                        // reference is dropped.
                        if (currentMatch != IntPtr.Zero) Release(currentMatch);
                        return item;
                    }
                    else if (idx == target.Index && currentMatch == IntPtr.Zero)
                    {
                        // The continue skips the Release below, so this fallback reference
                        // outlives the loop.
                        currentMatch = item;
                        idx++;
                        continue;
                    }
                }
                Release(item);
                idx++;
            }
            return currentMatch;
        }

        /// <summary>
        /// Compiled shader objects keyed by stage prefix, shader name and entry point, compared
        /// case-insensitively, so "Blur" and "blur" share one object; Dispose releases every value.
        /// </summary>
        private readonly Dictionary<string, nint> _shaderObjects = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the cached compute shader or builds one. GpuShaderStore supplies cs_5_0 bytecode
        /// for the name, HLSL text and entry point. The bytes are copied to unmanaged memory for
        /// the native call, and the object is cached only after creation succeeds. This class keeps
        /// ownership of the returned handle.
        /// </summary>
        public nint GetComputeShader(string shaderName, string hlslFallback, string entryPoint = "main")
        {
            var cacheKey = $"CS:{shaderName}:{entryPoint}";
            // A cached zero handle counts as a miss, so that entry is rebuilt.
            if (_shaderObjects.TryGetValue(cacheKey, out nint cs) && cs != IntPtr.Zero) return cs;
            byte[] bytecode = GpuShaderStore.GetOrCompile(shaderName, hlslFallback, entryPoint, "cs_5_0");
            // The unmanaged copy lives only for the call; the finally frees it even when CheckHr
            // throws.
            nint code = Marshal.AllocHGlobal(bytecode.Length);
            try
            {
                Marshal.Copy(bytecode, 0, code, bytecode.Length);
                int hr = _createCs(_dev, code, (nuint)bytecode.Length, IntPtr.Zero, out cs);
                CheckHr(hr, $"CreateComputeShader({cacheKey})");
                _shaderObjects[cacheKey] = cs;
                return cs;
            }
            finally { Marshal.FreeHGlobal(code); }
        }

        /// <summary>
        /// Same build-and-cache path as GetComputeShader with the vs_5_0 profile and a VS: key
        /// prefix, so a vertex and a compute shader with the same name and entry point are separate
        /// entries.
        /// </summary>
        public nint GetVertexShader(string shaderName, string hlslFallback, string entryPoint)
        {
            var cacheKey = $"VS:{shaderName}:{entryPoint}";
            if (_shaderObjects.TryGetValue(cacheKey, out nint vs) && vs != IntPtr.Zero) return vs;
            byte[] bytecode = GpuShaderStore.GetOrCompile(shaderName, hlslFallback, entryPoint, "vs_5_0");
            nint code = Marshal.AllocHGlobal(bytecode.Length);
            try
            {
                Marshal.Copy(bytecode, 0, code, bytecode.Length);
                int hr = _createVs(_dev, code, (nuint)bytecode.Length, IntPtr.Zero, out vs);
                CheckHr(hr, $"CreateVertexShader({cacheKey})");
                _shaderObjects[cacheKey] = vs;
                return vs;
            }
            finally { Marshal.FreeHGlobal(code); }
        }

        /// <summary>
        /// Pixel-shader variant of the same path, with profile ps_5_0 and key prefix PS:.
        /// </summary>
        public nint GetPixelShader(string shaderName, string hlslFallback, string entryPoint)
        {
            var cacheKey = $"PS:{shaderName}:{entryPoint}";
            if (_shaderObjects.TryGetValue(cacheKey, out nint ps) && ps != IntPtr.Zero) return ps;
            byte[] bytecode = GpuShaderStore.GetOrCompile(shaderName, hlslFallback, entryPoint, "ps_5_0");
            nint code = Marshal.AllocHGlobal(bytecode.Length);
            try
            {
                Marshal.Copy(bytecode, 0, code, bytecode.Length);
                int hr = _createPs(_dev, code, (nuint)bytecode.Length, IntPtr.Zero, out ps);
                CheckHr(hr, $"CreatePixelShader({cacheKey})");
                _shaderObjects[cacheKey] = ps;
                return ps;
            }
            finally { Marshal.FreeHGlobal(code); }
        }

        /// <summary>
        /// Hull-shader variant with profile hs_5_0; Setup3DPipeline binds the result and then needs
        /// the patch-list topology.
        /// </summary>
        public nint GetHullShader(string shaderName, string hlslFallback, string entryPoint)
        {
            var cacheKey = $"HS:{shaderName}:{entryPoint}";
            if (_shaderObjects.TryGetValue(cacheKey, out nint hs) && hs != IntPtr.Zero) return hs;
            byte[] bytecode = GpuShaderStore.GetOrCompile(shaderName, hlslFallback, entryPoint, "hs_5_0");
            nint code = Marshal.AllocHGlobal(bytecode.Length);
            try
            {
                Marshal.Copy(bytecode, 0, code, bytecode.Length);
                int hr = _createHs(_dev, code, (nuint)bytecode.Length, IntPtr.Zero, out hs);
                CheckHr(hr, $"CreateHullShader({cacheKey})");
                _shaderObjects[cacheKey] = hs;
                return hs;
            }
            finally { Marshal.FreeHGlobal(code); }
        }

        /// <summary>
        /// Domain-shader variant with profile ds_5_0 and key prefix DS:.
        /// </summary>
        public nint GetDomainShader(string shaderName, string hlslFallback, string entryPoint)
        {
            var cacheKey = $"DS:{shaderName}:{entryPoint}";
            if (_shaderObjects.TryGetValue(cacheKey, out nint ds) && ds != IntPtr.Zero) return ds;
            byte[] bytecode = GpuShaderStore.GetOrCompile(shaderName, hlslFallback, entryPoint, "ds_5_0");
            nint code = Marshal.AllocHGlobal(bytecode.Length);
            try
            {
                Marshal.Copy(bytecode, 0, code, bytecode.Length);
                int hr = _createDs(_dev, code, (nuint)bytecode.Length, IntPtr.Zero, out ds);
                CheckHr(hr, $"CreateDomainShader({cacheKey})");
                _shaderObjects[cacheKey] = ds;
                return ds;
            }
            finally { Marshal.FreeHGlobal(code); }
        }

        /// <summary>
        /// Geometry-shader variant with profile gs_5_0 and key prefix GS:.
        /// </summary>
        public nint GetGeometryShader(string shaderName, string hlslFallback, string entryPoint)
        {
            var cacheKey = $"GS:{shaderName}:{entryPoint}";
            if (_shaderObjects.TryGetValue(cacheKey, out nint gs) && gs != IntPtr.Zero) return gs;
            byte[] bytecode = GpuShaderStore.GetOrCompile(shaderName, hlslFallback, entryPoint, "gs_5_0");
            nint code = Marshal.AllocHGlobal(bytecode.Length);
            try
            {
                Marshal.Copy(bytecode, 0, code, bytecode.Length);
                int hr = _createGs(_dev, code, (nuint)bytecode.Length, IntPtr.Zero, out gs);
                CheckHr(hr, $"CreateGeometryShader({cacheKey})");
                _shaderObjects[cacheKey] = gs;
                return gs;
            }
            finally { Marshal.FreeHGlobal(code); }
        }

        /// <summary>
        /// Returns the device's quality level count for this format and sample count, or 0 when the
        /// check call fails, so 0 means the count cannot be used for MSAA. Example: a result of 1
        /// for 4 samples means only SampleQuality 0 exists, which is the quality
        /// CreateOffscreenRenderTarget uses.
        /// </summary>
        public uint GetMsaaQualityLevels(uint sampleCount, uint format = DXGI_FORMAT_R8G8B8A8_UNORM)
        {
            if (_checkMsaaQuality(_dev, format, sampleCount, out uint levels) != 0) return 0;
            return levels;
        }

        // Cấp bề mặt màu (có thể MSAA) theo độ phân giải yêu cầu và đệm Z (Depth/Stencil).
        public void CreateOffscreenRenderTarget(uint width, uint height, uint sampleCount, out nint colorTex, out nint rtv, out nint depthTex, out nint dsv)
        {
            // All four outputs start at zero; the caller owns the created textures and views and
            // releases them with ReleaseCom.
            colorTex = IntPtr.Zero; rtv = IntPtr.Zero; depthTex = IntPtr.Zero; dsv = IntPtr.Zero;

            // Texture màu sắc (RGBA 8-bit unorm)
            var td = new Texture2DDesc
            {
                Width = width, Height = height, MipLevels = 1, ArraySize = 1,
                Format = DXGI_FORMAT_R8G8B8A8_UNORM,
                SampleCount = Math.Max(1, sampleCount), SampleQuality = 0,
                Usage = 0, // DEFAULT
                BindFlags = 0x20u | (sampleCount <= 1 ? 0x8u : 0u), // RenderTarget | ShaderResource (khi không MSAA)
                CPUAccessFlags = 0, MiscFlags = 0,
            };
            // A sample count of 0 or 1 gives a plain texture that is also a shader resource. For
            // counts above 1 the shader-resource flag is dropped, so the color must go through
            // ResolveMsaaTarget before it is read. Example: sampleCount 4 gives BindFlags 0x20,
            // and sampleCount 1 gives 0x28.
            CheckHr(_createTex2D(_dev, ref td, IntPtr.Zero, out colorTex), $"CreateRenderTargetTex({width}x{height}, {sampleCount}x)");
            CheckHr(_createRtv(_dev, colorTex, IntPtr.Zero, out rtv), "CreateRenderTargetView");

            // Depth Stencil Texture format bit val=45 (DXGI_FORMAT_D24_UNORM_S8_UINT) - Khớp cờ flag val=64.
            var db = new Texture2DDesc
            {
                Width = width, Height = height, MipLevels = 1, ArraySize = 1,
                Format = DXGI_FORMAT_D24_UNORM_S8_UINT,
                SampleCount = Math.Max(1, sampleCount), SampleQuality = 0, Usage = 0,
                BindFlags = 0x40u, // DepthStencil
                CPUAccessFlags = 0, MiscFlags = 0,
            };
            // Depth uses the same size and sample count as the color target, because D3D11
            // requires bound render target and depth views to match in both.
            CheckHr(_createTex2D(_dev, ref db, IntPtr.Zero, out depthTex), $"CreateDepthStencilTex({width}x{height}, {sampleCount}x)");
            CheckHr(_createDsv(_dev, depthTex, IntPtr.Zero, out dsv), "CreateDepthStencilView");
        }

        // Tạo StructuredBuffer chứa lưới đỉnh ngẫu nhiên trong khoảng [-1, 1).
        public void CreateVertexPoolSrv(uint seed, out nint buffer, out nint srv)
        {
            // 65536 points of four floats fill a 1,048,576-byte structured buffer with a 16-byte
            // stride, which shaders read through the returned SRV.
            const int count = 65536; // 65536 đỉnh, mỗi đỉnh 4 float
            var floats = new float[count * 4];
            // A zero seed is replaced by a fixed nonzero value, because this xorshift update keeps
            // a zero state at zero forever and would fill the pool with -1.
            uint state = seed == 0 ? 0x54_49_54_32u : seed;
            for (int i = 0; i < floats.Length; i++)
            {
                state ^= state << 13; state ^= state >> 17; state ^= state << 5;
                // The low 24 bits map to [-1, 1): 0 gives -1, 8388608 gives 0, and 16777215 gives
                // just under 1.
                floats[i] = (state & 0xFFFFFF) / 8388608f - 1f;
            }

            // Bind flag 8 is shader resource, and misc flag 0x40 marks a structured buffer, which
            // needs StructureByteStride; the same seed always yields the same pool.
            var bd = new BufferDesc { ByteWidth = (uint)(floats.Length * 4), Usage = 0, BindFlags = 8, CPUAccessFlags = 0, MiscFlags = 0x40u, StructureByteStride = 16 };
            // The array is pinned so its address stays valid while the native call copies it as
            // initial data.
            var handle = GCHandle.Alloc(floats, GCHandleType.Pinned);
            try
            {
                var sub = new SubresourceData { pSysMem = handle.AddrOfPinnedObject(), SysMemPitch = bd.ByteWidth, SysMemSlicePitch = bd.ByteWidth };
                // Marshal the SubresourceData struct manually since it's a pointer argument
                nint pSub = Marshal.AllocHGlobal(Marshal.SizeOf<SubresourceData>());
                try
                {
                    // CreateBufferFn takes the initial-data argument as a raw pointer, so the
                    // struct is written to unmanaged memory and freed after the call.
                    Marshal.StructureToPtr(sub, pSub, false);
                    CheckHr(_createBuffer(_dev, ref bd, pSub, out buffer), "CreateVertexPoolBuffer");
                }
                finally
                {
                    Marshal.FreeHGlobal(pSub);
                }
            }
            finally { handle.Free(); }

            // No view description is passed, so the SRV covers the whole structured buffer.
            CheckHr(_createSrv(_dev, buffer, IntPtr.Zero, out srv), "CreateVertexPoolSrv");
        }

        // Tạo texture dung lượng lớn cho Stress Test; trả về false nếu không cấp phát được.
        public bool TryCreateHighResTexture2D(uint width, uint height, uint seed, out nint tex, out nint srv)
        {
            // Unlike the Create methods, failures here return false with zero outputs instead of
            // throwing, though a device-removal code still sets IsDeviceLost through CheckIfTdr.
            tex = IntPtr.Zero; srv = IntPtr.Zero;

            // Tạo bề mặt Texture 2D (BIND_SHADER_RESOURCE | BIND_RENDER_TARGET)
            var td = new Texture2DDesc
            {
                Width = width, Height = height, MipLevels = 1, ArraySize = 1,
                Format = DXGI_FORMAT_R8G8B8A8_UNORM,
                SampleCount = 1, SampleQuality = 0,
                Usage = 0,
                BindFlags = 0x8u | 0x20u, // ShaderResource | RenderTarget
                CPUAccessFlags = 0, MiscFlags = 0
            };

            int hrTex = _createTex2D(_dev, ref td, IntPtr.Zero, out tex);
            if (hrTex != 0 || tex == IntPtr.Zero) { CheckIfTdr(hrTex, $"CreateTexture2D({width}x{height})"); return false; }

            int hrSrv = _createSrv(_dev, tex, IntPtr.Zero, out srv);
            // The texture is released so a failed SRV leaves nothing behind.
            if (hrSrv != 0 || srv == IntPtr.Zero) { ReleaseCom(ref tex); CheckIfTdr(hrSrv, $"CreateShaderResourceView({width}x{height})"); return false; }

            // Xóa texture bằng màu sáng suy ra từ seed
            int hrRtv = _createRtv(_dev, tex, IntPtr.Zero, out var rtv);
            // A failed RTV creation only skips the clear; the method still returns true with the
            // texture and SRV.
            if (hrRtv == 0 && rtv != IntPtr.Zero)
            {
                // Each seed byte maps to one channel in [0.25, 0.85]. Example: seed 0x00FF00 gives
                // r 0.25, g 0.85 and b 0.25.
                float r = (seed & 0xFF) / 255f * 0.6f + 0.25f;
                float g = ((seed >> 8) & 0xFF) / 255f * 0.6f + 0.25f;
                float b = ((seed >> 16) & 0xFF) / 255f * 0.6f + 0.25f;
                _clearRtv(_ctx, rtv, new[] { r, g, b, 1.0f });
                // The temporary view is released right after the clear is recorded.
                ReleaseCom(ref rtv);
            }

            return true;
        }

        // Khởi tạo an toàn các đối tượng trạng thái rasterizer, blend state, sampler 16x
        // Safely initializes rasterizer state, blend state, and 16x sampler objects
        public void Ensure3DStatesInitialized()
        {
            // 1. Trạng thái truy thu Rasterizer tắt cắt bỏ mặt sau, tô hình khối rắn (Solid Fill, CullNone, MultisampleEnable: true)
            // 1. No-cull, solid-fill rasterizer state
            if (_rasterStateNoCull == IntPtr.Zero)
            {
                // With culling off, FrontCounterClockwise has no effect, so the winding order of
                // generated triangles does not matter.
                var rd = new RasterizerDesc
                {
                    FillMode = 3, // D3D11_FILL_SOLID
                    CullMode = 1, // D3D11_CULL_NONE
                    FrontCounterClockwise = 0,
                    DepthBias = 0, DepthBiasClamp = 0f, SlopeScaledDepthBias = 0f,
                    DepthClipEnable = 1, ScissorEnable = 0,
                    MultisampleEnable = 1, AntialiasedLineEnable = 0
                };
                CheckHr(_createRasterState(_dev, ref rd, out _rasterStateNoCull), "CreateRasterizerState");
            }

            // 2. Blend State bật độ trong suốt theo alpha
            // 2. Alpha blend state
            if (_blendStateAlpha == IntPtr.Zero)
            {
                // Color uses non-premultiplied alpha blending. Alpha combines One with
                // InverseSrcAlpha, so destination alpha builds up toward 1 as layers stack.
                var rt = new RenderTargetBlendDesc
                {
                    BlendEnable = 1,
                    SrcBlend = 5, DestBlend = 6, BlendOp = 1, // SrcAlpha, InverseSrcAlpha, Add
                    SrcBlendAlpha = 2, DestBlendAlpha = 6, BlendOpAlpha = 1, // One, InverseSrcAlpha, Add
                    RenderTargetWriteMask = 0xF // RGBA
                };
                // IndependentBlendEnable 0 makes RT0's settings apply to every render target, so
                // RT1 to RT7 stay zeroed.
                var bd = new BlendDesc
                {
                    AlphaToCoverageEnable = 0, IndependentBlendEnable = 0, RT0 = rt
                };
                CheckHr(_createBlendState(_dev, ref bd, out _blendStateAlpha), "CreateBlendState");
            }

            // 3. Anisotropic Sampler 16x - Giải quyết màu nhòe cận cảnh
            // 3. 16x anisotropic sampler for sharp ultra-high-resolution filtering
            if (_anisoSampler16x == IntPtr.Zero)
            {
                // MaxLOD float.MaxValue leaves the mip range unclamped. The comparison function
                // matters only for comparison filters and the Border fields only for border
                // addressing, so they keep their defaults.
                var sd = new SamplerDesc
                {
                    Filter = 85, // D3D11_FILTER_ANISOTROPIC
                    AddressU = 1, AddressV = 1, AddressW = 1, // D3D11_TEXTURE_ADDRESS_WRAP
                    MipLODBias = 0f,
                    MaxAnisotropy = 16,
                    ComparisonFunc = 8, // D3D11_COMPARISON_ALWAYS
                    MinLOD = 0f,
                    MaxLOD = float.MaxValue
                };
                CheckHr(_createSamplerState(_dev, ref sd, out _anisoSampler16x), "CreateSamplerState");
            }
        }

        // Cập nhật các biến số hằng số hình cầu và cấu hình ánh sáng (mapCB mở rộng chuẩn 32 byte)
        // Update coordinate constants and lighting (Scene Constants 32-byte layout: Angle, LightCount, TessFactor, AlphaOpacity, Seed, AspectRatio, Mode, TexScale)
        public void UpdateSceneConstants(float angleRad, float lightCount = 32.0f, float tessFactor = 8.0f, float alphaOpacity = 0.08f, float seedFloat = 1.0f, float aspect = 1.777778f, float mode = 0f, float texScale = 8f)
        {
            // Map with WRITE on the staging buffer must succeed, or CheckHr throws before any copy
            // is queued.
            int hr = _map(_ctx, _sceneCbStaging, 0, 2 /*WRITE*/, 0, out var m);
            CheckHr(hr, "Map(SceneCB Write)");
            try
            {
                // The order fixes the byte offsets the shaders read: angle 0, light count 4,
                // tessellation factor 8, opacity 12, seed 16, aspect 20, mode 24, texture scale
                // 28.
                float[] constants = { angleRad, lightCount, tessFactor, alphaOpacity, seedFloat, aspect, mode, texScale };
                Marshal.Copy(constants, 0, m.pData, constants.Length);
            }
            finally { _unmap(_ctx, _sceneCbStaging, 0); }
            // The copy is recorded after Unmap, because a resource must not be mapped while a copy
            // uses it.
            _copy(_ctx, _sceneCb, _sceneCbStaging);
        }

        /// <summary>
        /// Thiết lập trạng thái Graphics Pipeline 3D (viewport, render target, blending, shader, SRV, sampler)
        /// Configures the 3D rendering graphics pipeline state (viewport, targets, blending, shaders, resources, samplers)
        /// </summary>
        public void Setup3DPipeline(uint width, uint height, nint rtv, nint dsv, nint vs, nint ps, nint vertexPoolSrv, nint texSrv = 0, nint hs = 0, nint ds = 0, nint gs = 0, bool enableAlphaBlend = false, uint topology = D3D11_PRIMITIVE_TOPOLOGY_TRIANGLELIST)
        {
            // Khởi tạo an toàn trạng thái cấu hình độ phân giải cao và blending siêu mịn
            // Safely bootstraps high resolution and volumetric blending states
            Ensure3DStatesInitialized();

            // 1. Cấu hình viewport lấp đầy toàn bộ canvas ảo gốc - Bind đối tượng rasterizer cơ sở mịn nhất
            // 1. Fill the virtual canvas viewport and bind the base rasterizer state
            var vp = new Viewport { TopLeftX = 0, TopLeftY = 0, Width = width, Height = height, MinDepth = 0f, MaxDepth = 1f };
            // The viewport takes the caller's width and height directly, so they must match the
            // bound render target for the draw to cover it exactly.
            _rsSetViewports(_ctx, 1, ref vp);
            _rsSetState(_ctx, _rasterStateNoCull);

            // 2. Gán canvas đích và bề mặt đệm độ sâu (RenderTarget và DepthStencil)
            // 2. Bind render target and depth stencil view surfaces
            _omSetRenderTargets(_ctx, 1, new[] { rtv }, dsv);

            // 3. Thiết lập chế độ hòa trộn Blending trong suốt với hằng số mask có mẫu rgba=0,0,0,0
            // 3. Bind the alpha blend state (or the default one) with a zero blend factor and full sample mask
            _omSetBlendState(_ctx, enableAlphaBlend ? _blendStateAlpha : IntPtr.Zero, new float[4], 0xFFFFFFFF);

            // 4. Cấu hình cấu trúc đầu vào Topology và Shaders - Chuyển sang TRIANGLELIST (4u) mặc định, hỗ trợ hook tessellation
            // 4. Setup input IA topology and shaders (Defaults to TriangleList, supports Hull/Domain routing)
            _iaSetTopology(_ctx, topology);

            // The scene constant buffer goes to slot b0 of the vertex and pixel stages, and to the
            // optional stages below only when they are used.
            nint[] cbs = { _sceneCb };
            _vsSetCb(_ctx, 0, 1, cbs);
            _psSetCb(_ctx, 0, 1, cbs);

            _vsSetShader(_ctx, vs, IntPtr.Zero, 0);
            _psSetShader(_ctx, ps, IntPtr.Zero, 0);
            // Zero handles for the hull, domain and geometry shaders unbind those stages, so a
            // tessellated pass does not carry over into a later plain one; with hs and ds set,
            // topology must be the patch-list value.
            _hsSetShader(_ctx, hs, IntPtr.Zero, 0);
            _dsSetShader(_ctx, ds, IntPtr.Zero, 0);
            _gsSetShader(_ctx, gs, IntPtr.Zero, 0);

            if (hs != IntPtr.Zero) _hsSetCb(_ctx, 0, 1, cbs);
            if (ds != IntPtr.Zero) _dsSetCb(_ctx, 0, 1, cbs);
            if (gs != IntPtr.Zero) _gsSetCb(_ctx, 0, 1, cbs);

            // The vertex shader sees the vertex pool at t0; the pixel shader sees it at t0 and
            // texSrv at t1, and a zero texSrv clears t1.
            nint[] vsSrvs = { vertexPoolSrv };
            _vsSetSrv(_ctx, 0, 1, vsSrvs);

            nint[] psSrvs = { vertexPoolSrv, texSrv };
            _psSetSrv(_ctx, 0, 2, psSrvs);

            // The anisotropic sampler goes to pixel sampler slot s0.
            nint[] samplers = { _anisoSampler16x };
            _psSetSamplers(_ctx, 0, 1, samplers);
        }

        /// <summary>
        /// Either view may be zero and is then skipped. Color clears to a fixed opaque color; flags
        /// 1|2 clear depth to 1.0, the far end of the 0 to 1 viewport range, and stencil to 0.
        /// </summary>
        public void Clear3DTargets(nint rtv, nint dsv)
        {
            if (rtv != IntPtr.Zero)
            {
                _clearRtv(_ctx, rtv, new[] { 0.04f, 0.06f, 0.10f, 1.00f });
            }
            if (dsv != IntPtr.Zero)
            {
                _clearDsv(_ctx, dsv, 0x1 | 0x2, 1.0f, 0);
            }
        }

        /// <summary>
        /// Draws from vertex 0 and instance 0 with no vertex or index buffer bound, so vertex data
        /// comes only from what the shaders read, such as the vertex pool SRV.
        /// </summary>
        public void DrawInstanced3D(uint vertexCountPerInstance, uint instanceCount)
        {
            _drawInstanced(_ctx, vertexCountPerInstance, instanceCount, 0, 0);
        }

        /// <summary>
        /// Resolves subresource 0 of a multisampled texture into subresource 0 of a same-size
        /// single-sample texture, using the given format.
        /// </summary>
        public void ResolveMsaaTarget(nint dstTex, nint srcMsaaTex, uint format = DXGI_FORMAT_R8G8B8A8_UNORM)
        {
            _resolveSubresource(_ctx, dstTex, 0, srcMsaaTex, 0, format);
        }

        /// <summary>
        /// Staging texture with CPU read access, reusable across frames with
        /// ReadRenderTargetToBgra; the caller owns and releases it.
        /// </summary>
        public nint CreateStagingTexture2D(uint width, uint height)
        {
            var desc = new Texture2DDesc {
                Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = DXGI_FORMAT_R8G8B8A8_UNORM,
                SampleCount = 1, SampleQuality = 0, Usage = 3 /*STAGING*/, BindFlags = 0,
                CPUAccessFlags = 0x20000 /*READ*/, MiscFlags = 0
            };
            CheckHr(_createTex2D(_dev, ref desc, IntPtr.Zero, out nint staging), "CreateStagingTex2D");
            return staging;
        }

        /// <summary>
        /// Copies a single-sample color texture into the staging texture, maps it and copies width
        /// ints per row into dstBgra, which must hold width*height ints. Map's RowPitch can exceed
        /// width*4 bytes, so each source row starts at y*RowPitch while the destination row starts
        /// at y*width.
        /// </summary>
        public void ReadRenderTargetToBgra(nint colorTex, nint stagingTex, uint width, uint height, int[] dstBgra)
        {
            _copy(_ctx, stagingTex, colorTex);
            int hr = _map(_ctx, stagingTex, 0, 1 /*READ*/, 0, out var m);
            CheckHr(hr, "Map(StagingTex2D Read)");
            try
            {
                int rowPitchInts = (int)width;
                for (int y = 0; y < height; y++)
                {
                    nint rowPtr = IntPtr.Add(m.pData, y * (int)m.RowPitch);
                    Marshal.Copy(rowPtr, dstBgra, y * rowPitchInts, rowPitchInts);
                }
                // Đổi thứ tự kênh RGBA → BGRA (little-endian)
                int total = (int)(width * height);
                // Swaps the red and blue bytes and leaves green and alpha in place. Example: bytes
                // R=0x11 G=0x22 B=0x33 A=0x44 read as 0x44332211 and become 0x44112233, whose
                // bytes in memory are 33 22 11 44, that is B, G, R, A.
                for (int i = 0; i < total; i++)
                {
                    int x = dstBgra[i];
                    uint r = (uint)(x & 0xFF), g = (uint)(x & 0xFF00), b = (uint)((x >>> 16) & 0xFF), a = (uint)(x & unchecked((int)0xFF000000));
                    dstBgra[i] = (int)a | (int)(r << 16) | (int)g | (int)b;
                }
            }
            finally { _unmap(_ctx, stagingTex, 0); }
        }

        /// <summary>
        /// One-shot variant that creates and releases its own staging texture on each call and
        /// keeps the RGBA byte order.
        /// </summary>
        public void ReadRenderTargetPixels(nint colorTex, uint width, uint height, int[] dstPixels)
        {
            var desc = new Texture2DDesc
            {
                Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = DXGI_FORMAT_R8G8B8A8_UNORM,
                SampleCount = 1, SampleQuality = 0, Usage = 3 /*STAGING*/, BindFlags = 0,
                CPUAccessFlags = 0x20000 /*READ*/, MiscFlags = 0
            };
            // Starts at zero so the outer finally can release it whether creation succeeded or
            // not.
            nint staging = IntPtr.Zero;
            try
            {
                int hr1 = _createTex2D(_dev, ref desc, IntPtr.Zero, out staging);
                CheckHr(hr1, "CreateStagingTex2D");

                _copy(_ctx, staging, colorTex);

                int hr2 = _map(_ctx, staging, 0, 1 /*READ*/, 0, out var m);
                CheckHr(hr2, "Map(StagingTex2D Read)");
                try
                {
                    int rowPitchInts = (int)width;
                    for (int y = 0; y < height; y++)
                    {
                        nint rowPtr = IntPtr.Add(m.pData, y * (int)m.RowPitch);
                        Marshal.Copy(rowPtr, dstPixels, y * rowPitchInts, rowPitchInts);
                    }
                }
                finally { _unmap(_ctx, staging, 0); }
            }
            finally { ReleaseCom(ref staging); }
        }

        /// <summary>
        /// Clears render target slot 0, the depth view, the blend state, the SRV slots
        /// Setup3DPipeline used and all five graphics shaders. This lets those resources be bound
        /// elsewhere without D3D11's read/write binding conflicts. Rasterizer state, samplers,
        /// viewport and constant buffers stay bound.
        /// </summary>
        public void Unbind3DPipeline()
        {
            if (_ctx == IntPtr.Zero) return;
            _omSetRenderTargets(_ctx, 1, new[] { IntPtr.Zero }, IntPtr.Zero);
            _omSetBlendState(_ctx, IntPtr.Zero, new float[4], 0xFFFFFFFF);
            nint[] nullSrvs = { IntPtr.Zero, IntPtr.Zero };
            // One null array serves both calls; the vertex stage uses only its first entry.
            _vsSetSrv(_ctx, 0, 1, nullSrvs);
            _psSetSrv(_ctx, 0, 2, nullSrvs);
            _vsSetShader(_ctx, IntPtr.Zero, IntPtr.Zero, 0);
            _psSetShader(_ctx, IntPtr.Zero, IntPtr.Zero, 0);
            _hsSetShader(_ctx, IntPtr.Zero, IntPtr.Zero, 0);
            _dsSetShader(_ctx, IntPtr.Zero, IntPtr.Zero, 0);
            _gsSetShader(_ctx, IntPtr.Zero, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Tạo một bộ đệm (Buffer) với cờ truy cập không tuần tự (Unordered Access View - UAV).
        /// </summary>
        public bool TryCreateDefaultUavBuffer(uint byteWidth, out nint buffer, out nint uav)
        {
            // Both outputs are zero on any failure.
            buffer = IntPtr.Zero; uav = IntPtr.Zero;
            // DEFAULT usage, UAV bind flag 0x80 and structured flag 0x40 with a 4-byte stride, so
            // byteWidth should be a multiple of 4. Example: 32 bytes give 8 elements.
            var bd = new BufferDesc
            {
                ByteWidth = byteWidth, Usage = 0, /*DEFAULT*/ BindFlags = 0x80, /*UAV*/
                CPUAccessFlags = 0, MiscFlags = 0x40, /*STRUCTURED BUFFER*/
                StructureByteStride = 4
            };
            int hr1 = _createBuffer(_dev, ref bd, IntPtr.Zero, out buffer);
            if (hr1 != 0 || buffer == IntPtr.Zero)
            {
                CheckIfTdr(hr1, "CreateBuffer"); return false;
            }

            int hr2 = _createUav(_dev, buffer, IntPtr.Zero, out uav);
            if (hr2 != 0 || uav == IntPtr.Zero)
            {
                // The buffer is released so a failed view leaves no half-built pair.
                Release(buffer); buffer = IntPtr.Zero;
                CheckIfTdr(hr2, "CreateUAV"); return false;
            }
            return true;
        }

        /// <summary>
        /// Throwing version, used for the control buffer; the message rounds down to whole
        /// megabytes, so any size under 1 MiB reports 0 MB.
        /// </summary>
        public void CreateDefaultUavBuffer(uint byteWidth, out nint buffer, out nint uav)
        {
            if (!TryCreateDefaultUavBuffer(byteWidth, out buffer, out uav))
                throw new InvalidOperationException($"Không cấp phát được bộ đệm VRAM ({byteWidth / (1024 * 1024)} MB).");
        }

        /// <summary>
        /// Flag 0x20000 grants CPU read and 0x10000 CPU write, with write added only when readWrite
        /// is true. These buffers are the CPU side of ReadBufferToCpu and WriteCpuToBuffer.
        /// </summary>
        public nint CreateStagingBuffer(uint byteWidth, bool readWrite = false)
        {
            var bd = new BufferDesc { ByteWidth = byteWidth, Usage = 3 /*STAGING*/, BindFlags = 0, CPUAccessFlags = readWrite ? 0x20000u | 0x10000u : 0x20000u, MiscFlags = 0, StructureByteStride = 0 };
            int hr = _createBuffer(_dev, ref bd, IntPtr.Zero, out nint staging);
            CheckHr(hr, "CreateStagingBuffer");
            return staging;
        }

        /// <summary>
        /// Writes all eight control words, with unset ones as 0, into the staging buffer and queues
        /// a copy into the control buffer, so a later kernel bound to CtrlUav sees them in command
        /// order. Casting uint to int for Marshal keeps the bits unchanged.
        /// </summary>
        public void SetCtrlWords(uint w0 = 0, uint w1 = 0, uint w2 = 0, uint w3 = 0, uint w4 = 0, uint w5 = 0, uint w6 = 0, uint w7 = 0)
        {
            int hr = _map(_ctx, _ctrlStaging, 0, 2 /*WRITE*/, 0, out var m);
            CheckHr(hr, "Map(CtrlStaging Write)");
            try
            {
                Marshal.WriteInt32(m.pData, 0, (int)w0);
                Marshal.WriteInt32(m.pData, 4, (int)w1);
                Marshal.WriteInt32(m.pData, 8, (int)w2);
                Marshal.WriteInt32(m.pData, 12, (int)w3);
                Marshal.WriteInt32(m.pData, 16, (int)w4);
                Marshal.WriteInt32(m.pData, 20, (int)w5);
                Marshal.WriteInt32(m.pData, 24, (int)w6);
                Marshal.WriteInt32(m.pData, 28, (int)w7);
            }
            finally { _unmap(_ctx, _ctrlStaging, 0); }
            _copy(_ctx, _ctrlBuf, _ctrlStaging);
        }

        /// <summary>
        /// Copies the control buffer back into the shared staging buffer and maps it for reading.
        /// Map blocks until the queued copy has run, so earlier work on the context that wrote the
        /// buffer is done. Only the first four words are returned.
        /// </summary>
        public void ReadCtrlWords(out uint w0, out uint w1, out uint w2, out uint w3)
        {
            _copy(_ctx, _ctrlStaging, _ctrlBuf);
            int hr = _map(_ctx, _ctrlStaging, 0, 1 /*READ*/, 0, out var m);
            CheckHr(hr, "Map(CtrlStaging Read)");
            try
            {
                w0 = (uint)Marshal.ReadInt32(m.pData, 0);
                w1 = (uint)Marshal.ReadInt32(m.pData, 4);
                w2 = (uint)Marshal.ReadInt32(m.pData, 8);
                w3 = (uint)Marshal.ReadInt32(m.pData, 12);
            }
            finally { _unmap(_ctx, _ctrlStaging, 0); }
        }

        /// <summary>
        /// Binds the kernel and its UAVs at slots 0 to uavs.Length-1, then dispatches the given
        /// group counts. A zero initial-counts pointer leaves any append/consume counters
        /// unchanged, and the bindings stay in place until UnbindUavs.
        /// </summary>
        public void DispatchKernel(nint cs, nint[] uavs, uint groupsX, uint groupsY = 1, uint groupsZ = 1)
        {
            _setShader(_ctx, cs, IntPtr.Zero, 0);
            _setUavs(_ctx, 0, (uint)uavs.Length, uavs, IntPtr.Zero);
            _dispatch(_ctx, groupsX, groupsY, groupsZ);
        }

        public void UnbindUavs()
        {
            // Returns early once Dispose has released the context.
            if (_ctx == IntPtr.Zero) return;
            // Clears UAV slots 0 to 3 only; a kernel bound with more than four UAVs keeps the
            // higher slots bound.
            var nulls = new nint[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero };
            _setUavs(_ctx, 0, (uint)nulls.Length, nulls, IntPtr.Zero);
            _setShader(_ctx, IntPtr.Zero, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Unbinds compute and graphics bindings, submits queued commands, then uses a control-word
        /// read-back as a wait for the GPU. Exceptions from that read are ignored so teardown
        /// continues after a lost device.
        /// </summary>
        public void UnbindAndFlush()
        {
            if (_ctx == IntPtr.Zero) return;
            UnbindUavs();
            Unbind3DPipeline();
            _flush(_ctx);

            try
            {
                ReadCtrlWords(out _, out _, out _, out _);
            }
            catch { }
        }

        /// <summary>
        /// Queues a GPU copy of the whole resource; nothing waits for it to complete.
        /// </summary>
        public void CopyBuffer(nint dst, nint src) => _copy(_ctx, dst, src);

        /// <summary>
        /// Đọc dữ liệu từ gpu buffer qua bộ đệm staging (kết quả đồng bộ do Map READ chặn luồng).
        /// </summary>
        public void ReadBufferToCpu(nint gpuBuf, nint stagingBuf, int[] dst, int count)
        {
            // count is in ints, so the staging buffer needs at least count*4 bytes and dst at
            // least count elements.
            _copy(_ctx, stagingBuf, gpuBuf);
            int hr = _map(_ctx, stagingBuf, 0, 1 /*READ*/, 0, out var m);
            CheckHr(hr, "Map(Staging Read)");
            try { Marshal.Copy(m.pData, dst, 0, count); }
            finally { _unmap(_ctx, stagingBuf, 0); }
        }

        /// <summary>
        /// Ghi dữ liệu từ cpu buffer xuống gpu buffer qua bộ đệm staging.
        /// </summary>
        public void WriteCpuToBuffer(nint stagingBuf, nint gpuBuf, int[] src, int count)
        {
            // CopyResource copies whole resources, so the staging and GPU buffers must have the
            // same size. The data reaches gpuBuf only when the GPU runs the copy, which later
            // commands on this context see in order.
            int hr = _map(_ctx, stagingBuf, 0, 2 /*WRITE*/, 0, out var m);
            CheckHr(hr, "Map(Staging Write)");
            try { Marshal.Copy(src, 0, m.pData, count); }
            finally { _unmap(_ctx, stagingBuf, 0); }
            _copy(_ctx, gpuBuf, stagingBuf);
        }

        /// <summary>
        /// Times the commands recorded by gpuCommands, in milliseconds. With all three queries
        /// present it brackets them with timestamps inside a disjoint query and converts ticks
        /// using the reported frequency. Otherwise, or when the GPU figure is unusable, it returns
        /// wall-clock time, which also covers CPU recording and the blocking reads.
        /// </summary>
        public double MeasureGpuMs(Action gpuCommands)
        {
            var wall = Stopwatch.StartNew();
            // The control-word read-back waits for the GPU, so in this path the stopwatch covers
            // the work and not just its recording.
            if (_queryDisjoint == IntPtr.Zero || _queryStart == IntPtr.Zero || _queryEnd == IntPtr.Zero)
            {
                gpuCommands();
                // Ép chờ đồng bộ GPU idle để tính toán kết quả wall-clock
                ReadCtrlWords(out _, out _, out _, out _);
                return wall.Elapsed.TotalMilliseconds;
            }

            // The disjoint query must open before the first timestamp and close after the second,
            // so its frequency and disjoint flag cover both.
            _begin(_ctx, _queryDisjoint);
            _end(_ctx, _queryStart);
            gpuCommands();
            _end(_ctx, _queryEnd);
            _end(_ctx, _queryDisjoint);
            // Each read polls until its data is ready, so these calls block until the GPU has
            // passed the end timestamp.
            ulong start = ReadQueryUInt64(_queryStart);
            ulong end = ReadQueryUInt64(_queryEnd);
            
            var disjoint = ReadQueryDisjoint(_queryDisjoint);
            double wallMs = wall.Elapsed.TotalMilliseconds;
            if (disjoint.Disjoint == 0 && disjoint.Frequency > 0 && end > start)
            {
                // Example: 2,500,000 ticks at a frequency of 1,000,000,000 Hz give 2.5 ms.
                double gpuMs = (end - start) * 1000.0 / disjoint.Frequency;
                // Results at or below 0.001 ms or at or above 60 s count as invalid and fall
                // through to wall-clock time.
                if (gpuMs > 0.001 && gpuMs < 60_000)
                    return gpuMs;
            }
            return wallMs;
        }

        /// <summary>
        /// Polls GetData until it returns 0 (data ready); positive codes mean not ready yet, and
        /// negative ones throw through CheckHr. After 5 seconds it checks device health, which
        /// throws if the device was removed, and otherwise returns 0, which makes MeasureGpuMs fall
        /// back to wall-clock time.
        /// </summary>
        private ulong ReadQueryUInt64(nint query)
        {
            nint p = Marshal.AllocHGlobal(8);
            try
            {
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    int hr = _getData(_ctx, query, p, 8, 0);
                    if (hr == 0) return (ulong)Marshal.ReadInt64(p);
                    if (hr < 0) CheckHr(hr, "GetData(Timestamp)");
                    if (sw.ElapsedMilliseconds > 5000) 
                    {
                        CheckDeviceHealth(); 
                        return 0;
                    }
                    // A short busy wait between polls keeps latency low for small timings.
                    Thread.SpinWait(64);
                }
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>
        /// Same polling scheme for the disjoint data; on timeout it returns the default value,
        /// whose zero Frequency makes MeasureGpuMs use wall-clock time.
        /// </summary>
        private TimestampDisjointData ReadQueryDisjoint(nint query)
        {
            int size = Marshal.SizeOf<TimestampDisjointData>();
            nint p = Marshal.AllocHGlobal(size);
            try
            {
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    int hr = _getData(_ctx, query, p, (uint)size, 0);
                    if (hr == 0) return Marshal.PtrToStructure<TimestampDisjointData>(p);
                    if (hr < 0) CheckHr(hr, "GetData(TimestampDisjoint)");
                    if (sw.ElapsedMilliseconds > 5000) 
                    {
                        CheckDeviceHealth(); 
                        return default;
                    }
                    Thread.SpinWait(64);
                }
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>
        /// Runs warmupRuns unrecorded calls with indices -1, -2 and so on, so the callback can tell
        /// warmup from measurement, then sampleRuns calls with indices 0 upward. NaN and infinite
        /// results are dropped, and the rest give the mean, the sample standard deviation (dividing
        /// by n-1), the minimum and the maximum. Example: samples 2, 4 and 6 give mean 4, variance
        /// (4+0+4)/2 = 4 and deviation 2.
        /// </summary>
        public static (double Mean, double StdDev, double Min, double Max) RunMeasuredLoop(
            int warmupRuns, int sampleRuns, Func<int, double> runSingleSample, CancellationToken ct)
        {
            for (int i = 0; i < warmupRuns; i++)
            {
                // Cancellation is checked before every run, so an OperationCanceledException can
                // end the loop between samples.
                ct.ThrowIfCancellationRequested();
                runSingleSample(-1 - i);
            }

            var results = new List<double>(Math.Max(1, sampleRuns));
            for (int i = 0; i < sampleRuns; i++)
            {
                ct.ThrowIfCancellationRequested();
                double val = runSingleSample(i);
                if (!double.IsNaN(val) && !double.IsInfinity(val))
                    results.Add(val);
            }

            // No valid sample, including the case sampleRuns 0, yields all zeros.
            if (results.Count == 0) return (0, 0, 0, 0);

            double mean = results.Average();
            // A single sample has no spread, so variance is 0 instead of a division by zero.
            double variance = results.Count > 1
                ? results.Sum(x => (x - mean) * (x - mean)) / (results.Count - 1)
                : 0;

            return (mean, Math.Sqrt(variance), results.Min(), results.Max());
        }

        /// <summary>
        /// Lấy mã lỗi mất thiết bị GPU (0 on success, các giá trị DXGI_ERROR_DEVICE_REMOVED/RESET nếu có lỗi)
        /// </summary>
        public int GetDeviceRemovedReasonCode()
        {
            // Without a device there is nothing to query, so 0 (no removal) is returned; after
            // Dispose this is always the case.
            if (_dev == IntPtr.Zero) return 0;
            return _getRemovedReason(_dev);
        }

        /// <summary>
        /// Kiểm tra sức khỏe driver GPU và ném ngoại lệ xử lý TDR nếu bị treo driver
        /// </summary>
        public void CheckDeviceHealth()
        {
            // Turns a nonzero removal reason into the same exception CheckHr throws, first marking
            // the device lost when the code is a removal code.
            int reason = GetDeviceRemovedReasonCode();
            if (reason != 0)
                CheckHr(reason, "GetDeviceRemovedReason");
        }

        /// <summary>
        /// Recognises the four device-loss HRESULTs listed below. For those it stores the device's
        /// own removal reason when that is nonzero, else hr, sets IsDeviceLost and reports to the
        /// safety guard; any other code changes nothing here.
        /// </summary>
        private void CheckIfTdr(int hr, string where)
        {
            uint u = (uint)hr;
            bool isTdr = u == 0x887A0005 || u == 0x887A0006 || u == 0x887A0007 || u == 0x887A0020; // REMOVED, HUNG, RESET, DRIVER_INTERNAL_ERROR
            if (isTdr)
            {
                int removedReason = GetDeviceRemovedReasonCode();
                IsDeviceLost = true;
                // Example: CreateTexture2D fails with the removed code while the device reports
                // the hung code, so the hung code is stored.
                LastTdrHResult = removedReason != 0 ? removedReason : hr;
                _safety.RecordTdr(LastTdrHResult, where);
            }
        }

        /// <summary>
        /// Ném ngoại lệ mất driver GPU chuẩn C#.
        /// </summary>
        public void CheckHr(int hr, string where)
        {
            // Only 0 passes; any other value, including positive success codes, throws.
            if (hr == 0) return;
            CheckIfTdr(hr, where);

            // Because IsDeviceLost is sticky, after one removal every later failure throws
            // GpuTdrException, even for codes that are not removal codes.
            if (IsDeviceLost)
                throw new GpuTdrException(LastTdrHResult, $"PHÁT HIỆN LỖI TDR / MẤT THIẾT BỊ GPU tại {where} (mã 0x{hr:X8}, lý do: 0x{LastTdrHResult:X8}).");

            throw new InvalidOperationException($"Lỗi DirectX 11 tại {where} (mã 0x{hr:X8}).");
        }

        /// <summary>
        /// Releases the handle and zeroes the caller's copy, so a second call on the same field
        /// does nothing; Dispose relies on this.
        /// </summary>
        public static void ReleaseCom(ref nint ptr)
        {
            if (ptr != IntPtr.Zero) { Release(ptr); ptr = IntPtr.Zero; }
        }

        /// <summary>
        /// Releases shaders and state objects first, then queries and control resources, and the
        /// context and device last. ReleaseCom zeroes each handle, so a second Dispose is harmless,
        /// and helpers that check _ctx return early afterwards.
        /// </summary>
        public void Dispose()
        {
            foreach (var kvp in _shaderObjects) Release(kvp.Value);
            _shaderObjects.Clear();

            ReleaseCom(ref _anisoSampler16x);
            ReleaseCom(ref _blendStateAlpha);
            ReleaseCom(ref _rasterStateNoCull);
            ReleaseCom(ref _sceneCbStaging);
            ReleaseCom(ref _sceneCb);

            ReleaseCom(ref _queryEnd);
            ReleaseCom(ref _queryStart);
            ReleaseCom(ref _queryDisjoint);
            ReleaseCom(ref _ctrlUav);
            ReleaseCom(ref _ctrlStaging);
            ReleaseCom(ref _ctrlBuf);
            ReleaseCom(ref _ctx);
            ReleaseCom(ref _dev);
        }

        /// <summary>
        /// Reads the vtable pointer stored at the start of the COM object, then the function
        /// pointer in the given slot. Example: slot 3 in a 64-bit process is read at byte offset 24
        /// of the vtable.
        /// </summary>
        private static T Fn<T>(nint obj, int index) where T : Delegate
        {
            nint vtable = Marshal.ReadIntPtr(obj);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, index * nint.Size));
        }

        /// <summary>
        /// Slot 2 is IUnknown::Release, after QueryInterface and AddRef; zero handles are ignored.
        /// </summary>
        private static void Release(nint p)
        {
            if (p != IntPtr.Zero) Fn<ReleaseFn>(p, 2)(p);
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ReleaseFn(nint self);

        /// <summary>
        /// Mirror of D3D11_BUFFER_DESC; field order and 32-bit sizes must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BufferDesc
        {
            public uint ByteWidth, Usage, BindFlags, CPUAccessFlags, MiscFlags, StructureByteStride;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateBufferFn(
            nint self, 
            ref BufferDesc desc, 
            nint init, 
            out nint buffer);

        /// <summary>
        /// D3D11_TEXTURE2D_DESC with the sample description flattened into SampleCount and
        /// SampleQuality, which keeps the same memory layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Texture2DDesc
        {
            public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality;
            public uint Usage, BindFlags, CPUAccessFlags, MiscFlags;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateTexture2DFn(
            nint self, 
            ref Texture2DDesc desc, 
            nint init, 
            out nint tex);

        /// <summary>
        /// View and shader creation here always passes a zero description or class linkage, which
        /// gives default views over the whole resource and no dynamic linkage.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateSrvFn(nint self, nint resource, nint desc, out nint srv);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateUavFn(nint self, nint resource, nint desc, out nint uav);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateRtvFn(nint self, nint resource, nint desc, out nint rtv);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateDsvFn(nint self, nint resource, nint desc, out nint dsv);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateVsFn(nint self, nint code, nuint len, nint linkage, out nint vs);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateGsFn(nint self, nint code, nuint len, nint linkage, out nint gs);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreatePsFn(nint self, nint code, nuint len, nint linkage, out nint ps);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateHsFn(nint self, nint code, nuint len, nint linkage, out nint hs);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateDsFn(nint self, nint code, nuint len, nint linkage, out nint ds);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateCsFn(nint self, nint code, nuint len, nint linkage, out nint cs);
        /// <summary>
        /// Returns the quality level count through the out parameter; GetMsaaQualityLevels checks
        /// the HRESULT.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CheckMsaaQualityFn(nint self, uint format, uint sampleCount, out uint levels);
        /// <summary>
        /// Returns the removal reason as its HRESULT, which is 0 while the device is healthy.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDeviceRemovedReasonFn(nint self);

        /// <summary>
        /// Query type plus misc flags; only the type is set here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct QueryDesc
        {
            public uint Query;
            public uint MiscFlags;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateQueryFn(
            nint self, 
            ref QueryDesc desc, 
            out nint query);

        /// <summary>
        /// All eight render target entries are present so the struct has the native size, even
        /// though only RT0 is filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BlendDesc
        {
            public int AlphaToCoverageEnable;
            public int IndependentBlendEnable;
            public RenderTargetBlendDesc RT0, RT1, RT2, RT3, RT4, RT5, RT6, RT7;
        }

        /// <summary>
        /// Seven ints, one write-mask byte and three padding bytes give the native 32-byte entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RenderTargetBlendDesc
        {
            public int BlendEnable;
            public int SrcBlend, DestBlend, BlendOp;
            public int SrcBlendAlpha, DestBlendAlpha, BlendOpAlpha;
            public byte RenderTargetWriteMask;
            // Padding alignment bytes
            private readonly byte _pad0, _pad1, _pad2;
        }

        /// <summary>
        /// BOOL fields are marshalled as 32-bit ints, matching the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RasterizerDesc
        {
            public int FillMode, CullMode, FrontCounterClockwise;
            public int DepthBias;
            public float DepthBiasClamp, SlopeScaledDepthBias;
            public int DepthClipEnable, ScissorEnable, MultisampleEnable, AntialiasedLineEnable;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateBlendStateFn(nint self, ref BlendDesc desc, out nint state);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateRasterizerStateFn(nint self, ref RasterizerDesc desc, out nint state);

        /// <summary>
        /// Border0 to Border3 hold the border color, which wrap addressing does not use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SamplerDesc
        {
            public int Filter;
            public int AddressU, AddressV, AddressW;
            public float MipLODBias;
            public uint MaxAnisotropy;
            public int ComparisonFunc;
            public float Border0, Border1, Border2, Border3;
            public float MinLOD, MaxLOD;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateSamplerStateFn(nint self, ref SamplerDesc desc, out nint state);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RsSetStateFn(
            nint self, 
            nint state);

        /// <summary>
        /// The blend factor array is passed as a pointer to four floats.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OmSetBlendStateFn(
            nint self, 
            nint blendState, 
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 4)] float[] blendFactor, 
            uint sampleMask);

        /// <summary>
        /// Viewport rectangle in pixels plus its depth range.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Viewport
        {
            public float TopLeftX, TopLeftY, Width, Height, MinDepth, MaxDepth;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RsSetViewportsFn(nint self, uint numViewports, ref Viewport viewport);

        /// <summary>
        /// Clear color is passed as a pointer to four floats in RGBA order.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ClearRtvFn(
            nint self, 
            nint rtv, 
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 4)] float[] colorRgba);

        /// <summary>
        /// Depth and stencil are cleared according to the flag bits; the stencil value is a byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ClearDsvFn(
            nint self, 
            nint dsv, 
            uint clearFlags, 
            float depth, 
            byte stencil);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DispatchFn(nint self, uint x, uint y, uint z);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CopyResourceFn(nint self, nint dst, nint src);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ResolveSubresourceFn(nint self, nint dstRes, uint dstSub, nint srcRes, uint srcSub, uint format);

        /// <summary>
        /// Arrays are passed as pointers to their first element, with the count given separately.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OmSetRenderTargetsFn(nint self, uint numViews, nint[] rtvs, nint dsv);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetConstantBuffersFn(nint self, uint start, uint n, nint[] buffers);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetSamplersFn(nint self, uint start, uint n, nint[] samplers);

        /// <summary>
        /// Class instances are always passed here as zero with a count of 0.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetShaderFn(nint self, nint shader, nint inst, uint n);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetShaderResourcesFn(
            nint self, 
            uint start, 
            uint n, 
            nint[] srvs);

        /// <summary>
        /// counts points to the initial append/consume counter array; every call here passes zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CsSetUavsFn(
            nint self, 
            uint start, 
            uint n, 
            nint[] uavs, 
            nint counts);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CsSetShaderFn(
            nint self, 
            nint cs, 
            nint inst, 
            uint n);

        /// <summary>
        /// Map returns the CPU pointer and pitches through Mapped; ReadRenderTargetToBgra steps
        /// through rows by RowPitch.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int MapFn(nint self, nint res, uint sub, uint type, uint flags, out Mapped m);
        
        [StructLayout(LayoutKind.Sequential)]
        private struct Mapped
        {
            public nint pData;
            public uint RowPitch, DepthPitch;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void UnmapFn(
            nint self, 
            nint res, 
            uint sub);

        /// <summary>
        /// For buffers only pSysMem is used; the pitches are set to the buffer size anyway.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SubresourceData
        {
            public nint pSysMem;
            public uint SysMemPitch, SysMemSlicePitch;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DrawInstancedFn(nint self, uint vertexCountPerInstance, uint instanceCount, uint startVertex, uint startInstance);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void IaSetTopologyFn(nint self, uint topology);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void QueryBeginFn(
            nint self, 
            nint asyncObj);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void QueryEndFn(
            nint self, 
            nint asyncObj);

        /// <summary>
        /// Returns 0 when data is ready and a positive code while it is not; flags 0 let the call
        /// flush pending commands.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryGetDataFn(nint self, nint asyncObj, nint data, uint dataSize, uint flags);

        /// <summary>
        /// UINT64 frequency plus a BOOL; sequential layout pads it to 16 bytes, matching the native
        /// struct, and Marshal.SizeOf passes that size to GetData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TimestampDisjointData { public ulong Frequency; public int Disjoint; }

        /// <summary>
        /// Submits queued commands without waiting; UnbindAndFlush follows it with a blocking read.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void FlushFn(nint self);
    }
}
