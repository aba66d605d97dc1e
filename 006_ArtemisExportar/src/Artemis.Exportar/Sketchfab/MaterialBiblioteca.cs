using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Item da biblioteca de referência de materiais.
    /// Valores RGB são cores sólidas de referência (não foto do material).
    /// </summary>
    public class MaterialBibliotecaItem
    {
        /// <summary>
        /// ItensPorCategoria matches this field against the requested category ignoring case, so an
        /// item is reachable through a category filter only if this text equals one of the
        /// Categorias entries.
        /// </summary>
        public string Categoria;   // "Metais", "Plasticos", "Concreto", ...
        public string Nome;        // "Metal - Galvanizado"
        /// <summary>
        /// The byte type keeps each channel in 0..255; table literals with leading zeros, such as
        /// 051, are ordinary decimal numbers in C#, so 051 is 51.
        /// </summary>
        public byte R, G, B;       // cor de referência em 0..255
        // Brilho do material.
        // 0.0 = fosco (concreto), 1.0 = espelhado (metal polido)
        public double Brilho;
        // Metalicidade. 0 = plástico/concreto, 1 = metal puro
        public double Metalicidade;
        // Tipo de textura sugerido: "Liso", "Escovado", "Polido", "Rugoso", etc.
        public string Textura;

        /// <summary>
        /// Formats two uppercase hex digits per channel; example: Cobre with 184, 115, 51 gives
        /// #B87333.
        /// </summary>
        public string Hex => $"#{R:X2}{G:X2}{B:X2}";
    }

    /// <summary>
    /// Biblioteca de materiais comuns de construção civil MEP.
    /// Valores RGB são cores sólidas de referência que aproximam a aparência
    /// do material, com metalicidade/brilho de referência.
    /// </summary>
    public static class MaterialBiblioteca
    {
        /// <summary>
        /// Exposes the same list instance through a read-only interface, so callers see the items
        /// in the order the table lists them.
        /// </summary>
        public static IReadOnlyList<MaterialBibliotecaItem> Itens => _itens;

        // Tabela de referência (cores sólidas + propriedades PBR).
        private static readonly List<MaterialBibliotecaItem> _itens
            = new List<MaterialBibliotecaItem>
        {
            // ============ Metais ============
            new MaterialBibliotecaItem { Categoria = "Metais",  Nome = "Metal - Galvanizado",        R = 176, G = 176, B = 176, Brilho = 0.35, Metalicidade = 0.80, Textura = "Galvanizado medio 02" },
            new MaterialBibliotecaItem { Categoria = "Metais",   Nome = "Metal - Pintado",            R = 107, G = 114, B = 128, Brilho = 0.50, Metalicidade = 0.20, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Metais",   Nome = "Aco Inox",                R = 192, G = 200, B = 208, Brilho = 0.70, Metalicidade = 0.95, Textura = "Escovado" },
            new MaterialBibliotecaItem { Categoria = "Metais",   Nome = "Aluminio",                R = 216, G = 216, B = 216, Brilho = 0.55, Metalicidade = 0.90, Textura = "Anodizado" },
            new MaterialBibliotecaItem { Categoria = "Metais",   Nome = "Cobre",                   R = 184, G = 115, B = 051, Brilho = 0.60, Metalicidade = 0.95, Textura = "Polido" },
            new MaterialBibliotecaItem { Categoria = "Metais",   Nome = "Latao",                   R = 200, G = 169, B = 104, Brilho = 0.65, Metalicidade = 0.90, Textura = "Polido" },

            // ============ Plásticos (muito usados em instalações) ============
            new MaterialBibliotecaItem { Categoria = "Plasticos",  Nome = "PVC Branco",              R = 248, G = 248, B = 248, Brilho = 0.30, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos",  Nome = "PVC Marrom (Esgoto)",     R = 139, G = 092, B = 063, Brilho = 0.30, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos",  Nome = "PVC Soldavel",            R = 208, G = 216, B = 224, Brilho = 0.40, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos",  Nome = "ABS",                     R = 048, G = 048, B = 048, Brilho = 0.50, Metalicidade = 0.0, Textura = "Foca" },
            new MaterialBibliotecaItem { Categoria = "Plasticos",  Nome = "PPR Verde",               R = 091, G = 168, B = 091, Brilho = 0.40, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos",  Nome = "CPVC",                    R = 229, G = 199, B = 127, Brilho = 0.35, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Plasticos",  Nome = "Polietileno (PE)",        R = 024, G = 024, B = 024, Brilho = 0.25, Metalicidade = 0.0, Textura = "Liso" },

            // ============ Concreto / Cimentício ============
            new MaterialBibliotecaItem { Categoria = "Concreto", Nome = "Concreto Aparente",       R = 176, G = 175, B = 168, Brilho = 0.10, Metalicidade = 0.0, Textura = "Rugoso" },
            new MaterialBibliotecaItem { Categoria = "Concreto", Nome = "Concreto Pintado",        R = 224, G = 224, B = 224, Brilho = 0.20, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Concreto", Nome = "Argamassa",               R = 200, G = 192, B = 176, Brilho = 0.10, Metalicidade = 0.0, Textura = "Rustico" },

            // ============ Vidro ============
            new MaterialBibliotecaItem { Categoria = "Vidro", Nome = "Vidro Comum",                R = 192, G = 224, B = 232, Brilho = 0.95, Metalicidade = 0.0, Textura = "Transparente" },
            new MaterialBibliotecaItem { Categoria = "Vidro", Nome = "Vidro Fosco",                R = 224, G = 229, B = 232, Brilho = 0.40, Metalicidade = 0.0, Textura = "Foca" },
            new MaterialBibliotecaItem { Categoria = "Vidro", Nome = "Acrilico",                   R = 208, G = 216, B = 224, Brilho = 0.85, Metalicidade = 0.0, Textura = "Polido" },

            // ============ Madeira ============
            new MaterialBibliotecaItem { Categoria = "Madeira", Nome = "Madeira Clara",            R = 217, G = 179, B = 131, Brilho = 0.30, Metalicidade = 0.0, Textura = "Veios" },
            new MaterialBibliotecaItem { Categoria = "Madeira", Nome = "Madeira Escura",           R = 107, G = 068, B = 035, Brilho = 0.35, Metalicidade = 0.0, Textura = "Veios" },
            new MaterialBibliotecaItem { Categoria = "Madeira", Nome = "MDF",                      R = 192, G = 144, B = 096, Brilho = 0.20, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Madeira", Nome = "Compensado",                 R = 200, G = 156, B = 110, Brilho = 0.20, Metalicidade = 0.0, Textura = "Veios" },

            // ============ Outros ============
            new MaterialBibliotecaItem { Categoria = "Outros",  Nome = "Borracha",                R = 031, G = 031, B = 031, Brilho = 0.15, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Outros",    Nome = "Pintura Branca",           R = 250, G = 250, B = 250, Brilho = 0.40, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Outros",    Nome = "Pintura Cinza",            R = 128, G = 128, B = 128, Brilho = 0.40, Metalicidade = 0.0, Textura = "Liso" },
            new MaterialBibliotecaItem { Categoria = "Outros",    Nome = "Tijolo",                   R = 168, G = 085, B = 064, Brilho = 0.10, Metalicidade = 0.0, Textura = "Rugoso" },
            new MaterialBibliotecaItem { Categoria = "Outros",    Nome = "Ceramica",                R = 232, G = 216, B = 192, Brilho = 0.50, Metalicidade = 0.0, Textura = "Polido" },
        };

        /// <summary>Categorias ordenadas na UI.</summary>
        public static readonly string[] Categorias =
        {
            "Todos", "Metais", "Plasticos", "Concreto", "Vidro", "Madeira", "Outros", "Texturas"
        };

        /// <summary>Filtra por categoria. "Todos" retorna a lista completa.</summary>
        public static IEnumerable<MaterialBibliotecaItem> ItensPorCategoria(string categoria)
        {
            if (string.IsNullOrEmpty(categoria) || categoria == "Todos")
                return _itens;
            // Texturas keeps items whose Textura is set and is neither Liso nor Transparente,
            // ignoring case; for example Metal - Galvanizado and Aco Inox are kept, while PVC
            // Branco and Vidro Comum are not.
            if (string.Equals(categoria, "Texturas", StringComparison.OrdinalIgnoreCase))
                return _itens.Where(i =>
                    !string.IsNullOrEmpty(i.Textura) &&
                    !string.Equals(i.Textura, "Liso", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(i.Textura, "Transparente", StringComparison.OrdinalIgnoreCase));
            // Any other name filters on Categoria ignoring case, so metais matches Metais, and an
            // unknown name yields an empty sequence; the filter is lazy and runs only when the
            // result is enumerated.
            return _itens.Where(i =>
                string.Equals(i.Categoria, categoria, StringComparison.OrdinalIgnoreCase));
        }
    }
}
