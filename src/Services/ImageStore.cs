using System;
using System.IO;

namespace AccessibleGameControls.Services
{
    /// <summary>
    /// ImageStore.cs
    /// Service pour importer/copier des images vers le dossier de l'application Images
    /// et fournir le chemin complet d'une image référencée par nom de fichier.
    /// </summary>
    public static class ImageStore
    {
        /// <summary>Dossier de stockage des images pour l'application (AppData).</summary>
        public static string ImagesDir
        {
            // The path is rebuilt on each read and depends on the current user's roaming AppData
            // folder.
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "AccessibleGameControls", "Images");
            }
        }

        /// <summary>S'assure que le dossier d'images existe.</summary>
        private static void EnsureDir()
        {
            try { Directory.CreateDirectory(ImagesDir); } catch { }
        }

        /// <summary>
        /// Copie le fichier source dans le dossier Images sous le même nom (ou renommé
        /// si collision). Retourne le nom de fichier sauvegardé, ou null en cas d'erreur.
        /// </summary>
        public static string? ImportImage(string sourcePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
                EnsureDir();

                string baseName = Path.GetFileNameWithoutExtension(sourcePath);
                string ext = Path.GetExtension(sourcePath);

                // nettoyage simple du nom de fichier
                foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c.ToString(), "");
                // A name made only of invalid characters becomes "image", so "???.png" is stored
                // as "image.png".
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "image";

                string fileName = baseName + ext;
                string dest = Path.Combine(ImagesDir, fileName);

                // The first duplicate is named "(2)": "cat.png", then "cat (2).png", then "cat
                // (3).png".
                int i = 2;
                while (File.Exists(dest))
                {
                    fileName = $"{baseName} ({i}){ext}";
                    dest = Path.Combine(ImagesDir, fileName);
                    i++;
                }

                // Copy fails if another writer creates dest between the existence check and this
                // call; the catch then returns null.
                File.Copy(sourcePath, dest);
                return fileName;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ImageStore.ImportImage failed");
                return null;
            }
        }

        /// <summary>
        /// Enregistre des octets dans le dossier Images
        /// sous un nom demandé (collision gérée). Retourne le nom de fichier réellement
        /// utilisé, ou null en cas d'erreur.
        /// </summary>
        public static string? ImportImageBytes(string desiredName, byte[] data)
        {
            try
            {
                // Empty data is rejected, so a zero-byte image is never written.
                if (string.IsNullOrWhiteSpace(desiredName) || data == null || data.Length == 0) return null;
                EnsureDir();

                string baseName = Path.GetFileNameWithoutExtension(desiredName);
                string ext = Path.GetExtension(desiredName);

                // nettoyage simple du nom de fichier
                foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c.ToString(), "");
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "image";

                string fileName = baseName + ext;
                int i = 2;

                // collision avec contenu identique : on ne réécrit pas ; sinon on renomme (nom (2), (3)…)
                while (true)
                {
                    string dest = Path.Combine(ImagesDir, fileName);
                    if (!File.Exists(dest))
                    {
                        File.WriteAllBytes(dest, data);
                        return fileName;
                    }

                    // même contenu déjà présent -> pas besoin de réécrire
                    try
                    {
                        var existing = File.ReadAllBytes(dest);
                        // Equal length is checked first, so files of different sizes are never
                        // read byte by byte.
                        if (existing.Length == data.Length)
                        {
                            bool same = true;
                            for (int k = 0; k < data.Length; k++)
                            {
                                if (existing[k] != data[k]) { same = false; break; }
                            }
                            // Identical bytes reuse the existing name, so importing the same
                            // picture twice does not create "(2)" copies.
                            if (same) return fileName;
                        }
                    }
                    catch { /* fichier illisible : on essaie un autre nom */ }

                    // The loop ends once a free name or a byte-identical file is found; an
                    // unreadable file is skipped by trying the next number.
                    fileName = $"{baseName} ({i}){ext}";
                    i++;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ImageStore.ImportImageBytes failed");
                return null;
            }
        }

        /// <summary>
        /// Dossier "Galerie" placé à côté du .exe. Absent → chaîne vide.
        /// </summary>
        public static string GalleryDir
        {
            get
            {
                try
                {
                    string p = Path.Combine(AppContext.BaseDirectory, "Galerie");
                    // The result is empty rather than null when the folder is missing, so callers
                    // must test for empty.
                    return Directory.Exists(p) ? p : string.Empty;
                }
                catch { return string.Empty; }
            }
        }

        /// <summary>
        /// Retourne le chemin complet du fichier image à partir d'un nom de fichier.
        /// Retourne null si introuvable.
        /// </summary>
        public static string? GetFullPath(string fileName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fileName)) return null;
                // If fileName is an absolute path, Path.Combine returns it unchanged instead of a
                // path under ImagesDir.
                string full = Path.Combine(ImagesDir, fileName);
                return File.Exists(full) ? full : null;
            }
            catch { return null; }
        }
    }
}
