/*
 * Lists four button kinds with explicit values from zero to three.
 */
namespace EvmeVan.Launcher {

internal enum BtnKind {
  Go = 0,
  Plain = 1,
  Link = 2,
  Glyph = 3,
}
}
