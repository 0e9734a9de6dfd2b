/*
 * Checks the HTML strings that OfficePane.Page and ModelPane.Page return for a file and its kind,
 * and that the three.js files the model page imports are present under WebPane.LibFolder.
 */
using SeldaRia.Viewer;

namespace SeldaRia.Tests.Viewer;

/// <summary>The HTML pages the Office and model panes build from a file.</summary>
public class PanePageTests
{
    [Fact]
    public void OfficePagesCarryTheDocumentsContent()
    {
        var docx = Files.Zip("memo.docx", ("word/document.xml",
            "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Budget memo</w:t></w:r></w:p></w:body></w:document>"));
        // Page takes the file, its kind, a working folder and a display name, which becomes the
        // page title. A kind it does not handle, vsdx here, gives null.
        var page = OfficePane.Page(docx, "docx", Files.Dir(), "memo.docx");
        Assert.Contains("Budget memo", page);
        Assert.Contains("<title>memo.docx</title>", page);
        Assert.Null(OfficePane.Page(docx, "vsdx", Files.Dir(), "x"));

        var a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        var p = "http://schemas.openxmlformats.org/presentationml/2006/main";
        var pptx = Files.Zip("deck.pptx",
            ("ppt/presentation.xml", $"<p:presentation xmlns:p=\"{p}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId2\"/></p:sldIdLst></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId2\" Type=\"x\" Target=\"slides/slide1.xml\"/></Relationships>"),
            ("ppt/slides/slide1.xml", $"<p:sld xmlns:p=\"{p}\" xmlns:a=\"{a}\"><p:cSld><p:spTree><p:sp><p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"9144000\" cy=\"914400\"/></a:xfrm></p:spPr><p:txBody><a:p><a:r><a:t>Roadmap</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>"));
        // A one-slide deck comes back as a page whose markup carries the class "deck hl" along
        // with the slide text.
        var deck = OfficePane.Page(pptx, "pptx", Files.Dir(), "deck.pptx");
        Assert.Contains("Roadmap", deck);
        Assert.Contains("class=\"deck hl\"", deck);
    }

    [Fact]
    public void ModelPageLoadsTheFileWithItsLoaderFromTheShippedLibrary()
    {
        // The space in the name shows the file URL is percent-encoded under the fixed view host.
        // The loader import follows the kind: stl gives STLLoader and 3mf gives ThreeMFLoader.
        var page = ModelPane.Page("my part.stl", "stl");
        Assert.Contains("import { STLLoader } from 'three/addons/loaders/STLLoader.js';", page);
        Assert.Contains("\"https://view.seldaria.example/my%20part.stl\"", page);
        Assert.Contains("ThreeMFLoader", ModelPane.Page("a.3mf", "3mf"));
        // The import map's targets are the files the build puts in ViewerWeb.
        Assert.True(File.Exists(Path.Combine(WebPane.LibFolder, "three", "build", "three.module.js")));
        Assert.True(File.Exists(Path.Combine(WebPane.LibFolder, "three", "examples", "jsm", "loaders", "STLLoader.js")));
        Assert.True(File.Exists(Path.Combine(WebPane.LibFolder, "three", "examples", "jsm", "controls", "OrbitControls.js")));
    }
}
