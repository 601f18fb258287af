using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base class for stroke Undo/Redo operations, containing common parameters: blob
/// positions, shape, opacity, flow.
/// </summary>
public class StrokeBase : PaintHistoryBase
{
 public List<PaintBlob> Blobs = new List<PaintBlob>();
 public PaintBlobShape BlobShape;

 public float Opacity;
 public float Flow;

 public StrokeBase()
 {
  BrushSettings bs = BrushManager.Instance.Settings;
  BlobShape = BrushManager.Instance.CurrentPaintBlobShape;
  // Settings hold percentages; 50 becomes 0.5 here.
  Opacity = bs.Opacity / 100f;
  Flow = bs.Flow / 100f;
 }

 public StrokeBase(StrokeBase source) : base(source)
 {
  // The copy shares the same Blobs list instance, so adding blobs to either stroke changes both.
  Blobs = source.Blobs;
  BlobShape = source.BlobShape;
  Opacity = source.Opacity;
  Flow = source.Flow;
 }

 public override object Clone()
 {
  return new StrokeBase(this);
 }
}
