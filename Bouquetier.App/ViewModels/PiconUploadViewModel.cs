/*
 * Exposes a PiconUploadPlan to the upload dialog: setters write straight into the shared plan and
 * raise notifications for dependent properties, while the texts are recomputed from the plan on
 * each read.
 */
using Bouquetier.Box;
using Bouquetier.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bouquetier.App.ViewModels;

/// <summary>
/// Wraps a <see cref="PiconUploadPlan"/> for the upload dialog.
/// </summary>
public sealed class PiconUploadViewModel : ObservableObject
{
    public PiconUploadViewModel(PiconUploadPlan plan)
    {
        Plan = plan;
    }

    public PiconUploadPlan Plan { get; }

    public string PackageName => Plan.Package.Name;

    public string PackageCount => Plan.Package.Files.Count.ToString();

    /// <summary>
    /// With 10 matching and 3 new, the last figure is 10 − 3 = 7 already on the box.
    /// </summary>
    public string MatchingText => Loc.F(
        "%@ – davon %@ neu, %@ schon auf der Box",
        Plan.Matching.Count, Plan.MatchingNew, Plan.Matching.Count - Plan.MatchingNew);

    public string Directory
    {
        get => Plan.Directory;
        set { Plan.Directory = value; Changed(); }
    }

    public bool UploadAll
    {
        get => Plan.UploadAll;
        set { Plan.UploadAll = value; Changed(); }
    }

    public bool OnlyMatching
    {
        get => !Plan.UploadAll;
        // Setting false does nothing; this inverse of UploadAll lets a radio pair share one
        // setter.
        set { if (value) UploadAll = false; }
    }

    public bool Overwrite
    {
        get => Plan.Overwrite;
        set { Plan.Overwrite = value; Changed(); }
    }

    public bool OnlyMissing
    {
        get => !Plan.Overwrite;
        set { if (value) Overwrite = false; }
    }

    public string WarningText => Loc.F(
        "Alle %@ Picons können den Speicher der Box füllen – vor allem im internen Speicher.",
        Plan.Package.Files.Count);

    public string SelectionText => Loc.F("Wird hochgeladen: %@ Picons", Plan.Selection.Count);

    /// <summary>
    /// Needs a non-empty selection and a directory that is not blank after trimming.
    /// </summary>
    public bool CanUpload => Plan.Selection.Count > 0 && Plan.Directory.Trim().Length > 0;

    private void Changed()
    {
        // SelectionText and CanUpload read the plan but have no setters, so they are notified
        // here.
        foreach (var name in new[] { nameof(Directory), nameof(UploadAll), nameof(OnlyMatching), nameof(Overwrite), nameof(OnlyMissing), nameof(SelectionText), nameof(CanUpload) })
            OnPropertyChanged(name);
    }
}
