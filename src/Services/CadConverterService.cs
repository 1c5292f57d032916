using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using SixLabors.Fonts;
using netDxf;

namespace CadConverter.Services
{
    /// <summary>
    /// DWG/DXF (ACadSharp), DGN (Bentley .NET Managed API), DWF (Autodesk Design Review) Dönüştürme Servisi
    /// </summary>
    public static partial class CadConverterService
    {
        private static FontCollection? _fontCollection;
        private static SixLabors.Fonts.FontFamily? _fontFamily;

        /// <summary>PDF/PNG çıktı yolu: outputDir\fileName_timestamp.ext (şablonsuz) veya outputNameTemplate ile.
        /// PDF'te sürüm: şablon yoksa fileName_{versionShort}_timestamp, şablon varsa {version}.</summary>
        private static string BuildOutputPath(string outputDir, string fileName, string ext, string? versionShort, string? template)
        {
            // The timestamp is taken separately from dateStr and timeStr below, so across a second
            // boundary {timestamp} and {date}/{time} can differ.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            if (string.IsNullOrWhiteSpace(template))
            {
                string baseName = string.IsNullOrEmpty(versionShort)
                    ? $"{fileName}_{timestamp}"
                    : $"{fileName}_{versionShort}_{timestamp}";
                // Example: fileName "plan", versionShort "v2", ext "pdf" gives
                // "plan_v2_20240101_120000.pdf" style names.
                return Path.Combine(outputDir, baseName + "." + ext);
            }
            string dateStr = DateTime.Now.ToString("yyyyMMdd");
            string timeStr = DateTime.Now.ToString("HHmmss");
            string name = template
                .Replace("{name}", fileName)
                .Replace("{ext}", ext)
                .Replace("{timestamp}", timestamp)
                .Replace("{date}", dateStr)
                .Replace("{time}", timeStr)
                .Replace("{version}", versionShort ?? "")
                .Replace("{format}", ext?.ToUpperInvariant() ?? "");
            // Invalid file name characters are stripped after substitution, so values inserted
            // from fileName are cleaned as well as the template text.
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c.ToString(), "");
            string baseNameWithoutExt = Path.GetFileNameWithoutExtension(name);
            // A name with no letter or digit left (for example, only underscores) falls back to
            // the untemplated form so the file is still identifiable.
            if (string.IsNullOrWhiteSpace(baseNameWithoutExt) || !baseNameWithoutExt.Any(ch => char.IsLetterOrDigit(ch)))
            {
                // Dosya adı boş veya geçersizse fileName + timestamp kullan
                string fallbackName = string.IsNullOrEmpty(versionShort)
                    ? $"{fileName}_{timestamp}"
                    : $"{fileName}_{versionShort}_{timestamp}";
                name = fallbackName + "." + ext;
                return Path.Combine(outputDir, name);
            }
            // The extension is appended only when missing, so a template ending in ".{ext}" does
            // not produce a doubled extension.
            if (!name.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase))
                name = name + "." + ext;
            return Path.Combine(outputDir, name);
        }

        /// <summary>
        /// DWG veya DXF dosyasını okuyup veri yapısına dönüştürür
        /// </summary>
        public static CadEntityData? ReadCadFile(string filePath)
        {
            // Unknown or missing extensions fall through to null rather than throwing.
            var ext = Path.GetExtension(filePath).ToLower();
            return ext switch
            {
                ".dwg" => ReadDwgFile(filePath),
                ".dxf" => ReadDxfFile(filePath),
                _ => null
            };
        }

        /// <summary>
        /// DWG dosyasını ACadSharp ile okur – tüm varlıklar (ilk okumada indirgeme yok)
        /// </summary>
        private static CadEntityData? ReadDwgFile(string filePath)
        {
            try
            {
                var doc = DwgReader.Read(filePath);
                return ReadEntitiesFromAcadDocument(doc);
            }
            catch
            {
                // Any read failure becomes null, the same result as an unsupported extension, so
                // callers cannot tell the two apart.
                return null;
            }
        }

        /// <summary>
        /// DXF: Önce ACadSharp ile (Color/Width byLayer→byBlock→layer ve INSERT/Block desteği), hata olursa netDxf ile
        /// </summary>
        private static CadEntityData? ReadDxfFile(string filePath)
        {
            try
            {
                using var reader = new DxfReader(filePath);
                var doc = reader.Read();
                return ReadEntitiesFromAcadDocument(doc);
            }
            catch
            {
                // netDxf is the second attempt for DXF files ACadSharp cannot parse; null means
                // neither reader succeeded.
                try
                {
                    var doc = DxfDocument.Load(filePath);
                    if (doc == null) return null;
                    return ReadEntitiesFromNetDxfDocument(doc);
                }
                catch
                {
                    return null;
                }
            }
        }
        private static CadEntityData ReadEntitiesFromAcadDocument(CadDocument doc)
        {
            var data = new CadEntityData();
            var modelSpace = doc.BlockRecords["*Model_Space"];
            if (modelSpace != null)
            {
                foreach (var entity in modelSpace.Entities)
                {
                    if (entity is Insert insert)
                        ReadInsertEntity(insert, data, 0, 0, 1.0, 1.0, 0);
                    else
                        ReadEntity(entity, data, 0, 0, 1.0, 1.0, 0);
                }
            }
            // Ozel layout'lardan varlik oku (NetDxfConverter ile uyumlu: Model disindaki tum layout'lar)
            foreach (var layout in doc.Layouts)
            {
                // The Model layout is skipped because model space was already read above.
                if (layout.Name.Equals("Model", StringComparison.OrdinalIgnoreCase)) continue;
                // A layout without a block record has no entities to read.
                if (layout.AssociatedBlock == null) continue;
                foreach (var entity in layout.AssociatedBlock.Entities)
                {
                    if (entity is Insert curInsert)
                        ReadInsertEntity(curInsert, data, 0, 0, 1.0, 1.0, 0);
                    else
                        ReadEntity(entity, data, 0, 0, 1.0, 1.0, 0);
                }
            }
            return data;
        }

        /// <summary>
        /// netDxf 读出的实体（直线、圆、多段线、实体填充、文字）转换为统一数据
        /// </summary>
        private static CadEntityData ReadEntitiesFromNetDxfDocument(DxfDocument doc)
        {
            var data = new CadEntityData();
            foreach (var entity in doc.Entities.All)
            {
                int color = entity.Color.Index;
                // Lineweights are hundredths of a millimetre; the ByLayer, ByBlock and Default
                // markers are negative and give 0.
                double lw = Math.Max(0, (int)entity.Lineweight) / 100.0;
                switch (entity)
                {
                    case netDxf.Entities.Line l:
                        data.Lines.Add(new LineData(l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y, color, lw));
                        break;
                    case netDxf.Entities.Circle c:
                        data.Circles.Add(new CircleData(c.Center.X, c.Center.Y, c.Radius, color, lw));
                        break;
                    case netDxf.Entities.Polyline2D p:
                        data.Polylines.Add(new PolylineData(p.Vertexes.Select(v => (v.X, v.Y)).ToList(), p.IsClosed, color, lw));
                        break;
                    case netDxf.Entities.Solid s:
                        data.Solids.Add(new SolidData(new[] { s.FirstVertex, s.SecondVertex, s.FourthVertex, s.ThirdVertex }.Select(v => (v.X, v.Y)).ToList(), color));
                        break;
                    case netDxf.Entities.Text t:
                        data.Texts.Add(new TextData(t.Position.X, t.Position.Y, t.Value, t.Height, color));
                        break;
                }
            }
            return data;
        }

        /// <summary>
        /// INSERT (Block Reference) varlıklarını recursive olarak oku
        /// </summary>
        private static void ReadInsertEntity(Insert insert, CadEntityData data, 
            double parentX, double parentY, double parentScaleX, double parentScaleY, double parentRotation)
        {
            // Block bulun
            if (insert.Block == null) return;
            // Görünmeyen INSERT'in tüm bloğu atlanır
            if (!CadConverterUtils.IsEntityVisible(insert)) return;

            // Block içindeki varlıkları oku
            // AutoCAD'de INSERT transformation: 
            // 1. Önce block geometrisi scale ve rotate edilir (base point etrafında)
            // 2. Sonra insert point'e taşınır
            // 3. Parent transformation uygulanır (nested INSERT için)
            
            double insertRotation = insert.Rotation * Math.PI / 180.0; // Radian'a çevir
            // Rotations add and scales multiply down the nesting chain, so a block rotated 30°
            // inside one rotated 60° ends up at 90°.
            double totalRotation = parentRotation + insertRotation;
            double totalScaleX = parentScaleX * insert.XScale;
            double totalScaleY = parentScaleY * insert.YScale;
            
            // INSERT point'i parent coordinate system'de
            double cos = Math.Cos(parentRotation);
            double sin = Math.Sin(parentRotation);
            
            // Standard 2D rotation of the scaled insert point by the parent angle. Example: parent
            // at (10,0), scale 2, rotation 90°, insert point (1,0) gives (10 + 0, 0 + 2) = (10,2).
            double insertX = parentX + (insert.InsertPoint.X * parentScaleX * cos - insert.InsertPoint.Y * parentScaleY * sin);
            double insertY = parentY + (insert.InsertPoint.X * parentScaleX * sin + insert.InsertPoint.Y * parentScaleY * cos);
            // Block geometry is drawn relative to the block's base point, which lands on the insert
            // point: the scaled and rotated base point is taken off the offset.
            var (baseX, baseY) = TransformPoint(insert.Block.BlockEntity.BasePoint.X, insert.Block.BlockEntity.BasePoint.Y, 0, 0, totalScaleX, totalScaleY, totalRotation);
            insertX -= baseX;
            insertY -= baseY;
            
            // Block'taki her entity için transformation uygula
            foreach (var entity in insert.Block.Entities)
            {
                // Nested INSERT için recursive çağrı
                if (entity is Insert nestedInsert)
                {
                    // Nested INSERT için: current INSERT transformation'ı parent olarak geçir
                    ReadInsertEntity(nestedInsert, data, 
                        insertX, insertY,
                        totalScaleX, totalScaleY, totalRotation);
                }
                else
                {
                    // Child geometry gets the accumulated offset, scale and rotation so that
                    // nested blocks compose; passing only the local insert values would place
                    // grandchildren relative to the wrong origin.
                    ReadEntity(entity, data, insertX, insertY, totalScaleX, totalScaleY, totalRotation);
                }
            }

            // INSERT'e bağlı ATTRIB varlıklarını da oku (NetDxfConverter ile uyumlu; block'ta ATTDEF var, ATTRIB instance'lar ayrı)
            foreach (var att in insert.Attributes)
            {
                // Empty or hidden attribute values add nothing visible, so they are skipped before
                // any transform work.
                if (string.IsNullOrEmpty(att.Value) || att.IsInvisible) continue;
                // Attributes are stored already placed, in the coordinates of the space that holds
                // the INSERT, so only the parent transform applies: none at the top level.
                var (px, py) = TransformPoint(att.InsertPoint.X, att.InsertPoint.Y,
                    parentX, parentY, parentScaleX, parentScaleY, parentRotation);
                // Attribute height follows only the Y scale, and Abs keeps mirrored (negative)
                // scales from producing a negative text height.
                data.Texts.Add(new TextData(px, py, att.Value, att.Height * Math.Abs(parentScaleY), CadConverterUtils.GetEntityColor(att)));
            }
        }
    }
}
