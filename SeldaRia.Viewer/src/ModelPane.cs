/*
 * Shows a 3D model in a WebPane by generating an HTML page that loads three.js through an import
 * map, with the loader matched to the file's extension. BuildAsync creates the web pane, serves
 * the model's folder, turns error messages from the page into a toast, and starts loading the page
 * without waiting for it. The page's script frames the camera around the loaded object and posts
 * load failures back prefixed with "error:". Handle and Release forward to the web pane once it
 * exists.
 */
using Microsoft.UI.Xaml;
using SeldaRia.Core.Util;

namespace SeldaRia.Viewer;

/// <summary>
/// A 3D model drawn by three.js in the web pane: orbit, zoom and pan with the mouse. three.js and
/// its loaders come from the ViewerWeb folder next to the program (the build puts the npm package
/// there), which the web pane serves as its lib host.
/// </summary>
public sealed class ModelPane : FilePane
{
    /// <summary>
    /// Null until BuildAsync runs; Handle and Release both allow for that.
    /// </summary>
    private WebPane? _web;

    public ModelPane(ViewerContext ctx) : base(ctx, "Loading model") { }

    protected override Task<UIElement> BuildAsync(string path, CancellationToken ct)
    {
        _web = new WebPane(new WebPaneOptions { AllowsExport = Ctx.AllowsExport, Scripts = true, FindBar = false });
        // The model's own folder is served, so the page can fetch the file by name under ViewRoot.
        _web.ServeFolder(Path.GetDirectoryName(path)!);
        _web.Message += message =>
        {
            // The text after the six-character prefix is the loader's error. The toast is raised
            // through Ctx.Ui.
            if (message.StartsWith("error:")) Ctx.Ui(() => Ctx.Toast("Couldn't draw this model: " + message[6..], error: true));
        };
        // Not awaited: the page loads once the pane is on screen, which is after this returns.
        _ = ShowAsync(Page(Path.GetFileName(path), Doc.Item.Ext));
        return Task.FromResult<UIElement>(_web);
    }

    private async Task ShowAsync(string html)
    {
        // A failure is only logged; the pane stays as BuildAsync built it.
        try { await _web!.ShowHtmlAsync(html, "model-viewer.html"); }
        catch (Exception ex) { Log.Warn("viewer", "model page: " + ex.Message); }
    }

    /// <summary>Which three.js loader reads each format, and what it is exported as.</summary>
    private static readonly Dictionary<string, (string Module, string Class)> Loaders = new()
    {
        ["gltf"] = ("GLTFLoader", "GLTFLoader"), ["glb"] = ("GLTFLoader", "GLTFLoader"), ["obj"] = ("OBJLoader", "OBJLoader"),
        ["stl"] = ("STLLoader", "STLLoader"), ["ply"] = ("PLYLoader", "PLYLoader"), ["3ds"] = ("TDSLoader", "TDSLoader"),
        ["dae"] = ("ColladaLoader", "ColladaLoader"), ["fbx"] = ("FBXLoader", "FBXLoader"), ["3mf"] = ("3MFLoader", "ThreeMFLoader"),
        ["usdz"] = ("USDZLoader", "USDZLoader"),
    };

    /// <summary>The page that draws <paramref name="fileName"/>, served beside it, with the loader for its format.</summary>
    public static string Page(string fileName, string ext)
    {
        // Unknown extensions fall back to the glTF loader. Only for 3MF do the module name and the
        // exported class differ.
        var (module, loader) = Loaders.GetValueOrDefault(ext.ToLowerInvariant(), ("GLTFLoader", "GLTFLoader"));
        // The file name is percent-encoded, then JSON-serialised, which yields a quoted and
        // escaped JavaScript string literal to place in the script.
        var url = System.Text.Json.JsonSerializer.Serialize(WebPane.ViewRoot + Uri.EscapeDataString(fileName));
        var lib = WebPane.LibRoot + "three/";
        // The import map points the bare 'three' specifier at the module build and the
        // 'three/addons/' prefix at the examples folder under LibRoot.
        var importMap = System.Text.Json.JsonSerializer.Serialize(new
        {
            imports = new Dictionary<string, string> { ["three"] = lib + "build/three.module.js", ["three/addons/"] = lib + "examples/jsm/" },
        });
        // The doubled-brace raw string leaves the script's single braces literal. A loader result
        // that is a bare BufferGeometry is wrapped in a mesh, with vertex colours used when
        // present. The camera is placed at 0.6, 0.4 and 0.8 of the bounding-box diagonal from its
        // centre, with near and far planes scaled to that size. An empty box counts as size 1.
        return $$"""
            <!doctype html><html><head><meta charset="utf-8"><title>{{System.Net.WebUtility.HtmlEncode(fileName)}}</title>
            <style>html,body{margin:0;height:100%;background:#121316;overflow:hidden}canvas{display:block}</style>
            <script type="importmap">{{importMap}}</script>
            </head><body><script type="module">
            import * as THREE from 'three';
            import { OrbitControls } from 'three/addons/controls/OrbitControls.js';
            import { {{loader}} } from 'three/addons/loaders/{{module}}.js';
            const renderer = new THREE.WebGLRenderer({ antialias: true });
            renderer.setPixelRatio(devicePixelRatio);
            renderer.setSize(innerWidth, innerHeight);
            document.body.appendChild(renderer.domElement);
            const scene = new THREE.Scene();
            scene.add(new THREE.HemisphereLight(0xffffff, 0x444444, 2.5));
            const sun = new THREE.DirectionalLight(0xffffff, 2);
            sun.position.set(3, 5, 4);
            scene.add(sun);
            const camera = new THREE.PerspectiveCamera(45, innerWidth / innerHeight, 0.01, 1e7);
            const controls = new OrbitControls(camera, renderer.domElement);
            addEventListener('resize', () => { camera.aspect = innerWidth / innerHeight; camera.updateProjectionMatrix(); renderer.setSize(innerWidth, innerHeight); });
            new {{loader}}().load({{url}}, result => {
              let object = result.scene ?? result;
              if (result.isBufferGeometry) { result.computeVertexNormals(); object = new THREE.Mesh(result, new THREE.MeshStandardMaterial({ color: 0xb0b4bc, vertexColors: result.hasAttribute('color') })); }
              scene.add(object);
              const box = new THREE.Box3().setFromObject(object);
              const size = box.getSize(new THREE.Vector3()).length() || 1;
              const center = box.getCenter(new THREE.Vector3());
              controls.target.copy(center);
              camera.position.copy(center).add(new THREE.Vector3(size * 0.6, size * 0.4, size * 0.8));
              camera.near = size / 1000; camera.far = size * 100; camera.updateProjectionMatrix();
            }, undefined, e => chrome.webview?.postMessage('error:' + (e?.message ?? e)));
            renderer.setAnimationLoop(() => { controls.update(); renderer.render(scene, camera); });
            </script></body></html>
            """;
    }

    public override bool Handle(ViewerCommand command) => _web?.Handle(command) ?? false;
    /// <summary>
    /// Closes the web pane when the pane is released; nothing happens if BuildAsync never ran.
    /// </summary>
    public override void Release() => _web?.Close();
}
