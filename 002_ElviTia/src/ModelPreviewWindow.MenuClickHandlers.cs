/*
 * Context-menu handlers for the model preview window that forward clicks on a part or face to the
 * window's own methods or to its optional request delegates. Edits such as texture removal,
 * elevation and deletion share one guard order: an active or queued move raises an IOException,
 * then a missing delegate or a failed FlushWallSave returns quietly, and only then is the delegate
 * awaited. Handlers catch exceptions and put the message in the status bar, because they are async
 * void and nothing else would observe the failure. The handlers work on the clicked face, the
 * clicked object or the pending delete ids.
 */
using ElviTia.Commercial;
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using Rhino;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using ElviTia.Identity;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    private sealed partial class AsyncCommands
    {
        internal async void OnRemoveTextureClick(object? a, RoutedEventArgs b)
        {
            try
            {
                // Checked before FlushWallSave, so nothing is saved while a move is still pending;
                // the thrown message ends up in the status text via the catch.
                if (Owner.EditingMove || Owner.HasQueuedMovePreview)
                    throw new IOException("Apply the current move before removing texture.");
                if (Owner.RemoveTextureRequested is null || !Owner.FlushWallSave()) return;
                // A clicked face means only that face's texture is removed, passing true to the
                // face texture delegate; otherwise the whole object is targeted by its id.
                if (clickedFace is not null)
                {
                    if (Owner.FaceTextureRequested is not null)
                        await Owner.FaceTextureRequested(clickedFace, true);
                }
                else
                {
                    await Owner.RemoveTextureRequested(new[] { obj.Id });
                }
                Owner.status.Text = "Texture removal queued - restoring the original colour/material.";
            }
            catch (Exception ex)
            {
                Owner.status.Text = ex.Message;
            }
        }

        internal async void OnOpenMarkedStorageClick(object? a, RoutedEventArgs b)
        {
            // No try/catch here, so any failure from OpenMarkedStorage escapes this async void
            // handler; clickedFace is assumed set when this menu item is offered.
            await Owner.OpenMarkedStorage(clickedFace!);
        }

        internal async void OnElevationClick(object? a, RoutedEventArgs b)
        {
            try
            {
                if (Owner.EditingMove || Owner.HasQueuedMovePreview)
                    throw new IOException("Apply the current move first.");
                if (Owner.ElevationRequested is null || !Owner.FlushWallSave())
                    return;
                // Sends the face id together with the window's current run so the request is tied
                // to it.
                await Owner.ElevationRequested(clickedFace!.Id, Owner.run);
            }
            catch (Exception ex)
            {
                Owner.status.Text = ex.Message;
            }
        }

        internal async void OnOpenCeilingDesignClick(object? a, RoutedEventArgs b)
        {
            await Owner.OpenCeilingDesign();
        }

        /// <summary>
        /// Resolves the preview group for an id from the editable scene, not the rendered one.
        /// </summary>
        internal IEnumerable<string> GetPreviewGroup(string id) =>
            PreviewSelection.Group(Owner.editableScene, id);
        internal bool HasWardrobeWithId(string id) => Owner.editableScene.Objects.Any(o =>
            o.Id == id && WardrobeDesign.IsWardrobe(o));

        internal void OnLinkRenderReferenceClick(object? a, RoutedEventArgs b) => Owner.LinkRenderReference();

        internal async void OnReferenceRequestClick(object? a, RoutedEventArgs b)
        {
            try
            {
                if (Owner.ReferenceRequested is null || !Owner.FlushWallSave())
                    return;
                // The current selection is copied to an array so the request gets a snapshot that
                // later selection changes do not affect.
                await Owner.ReferenceRequested(Owner.selectedObjects.ToArray(),
                    Owner.run);
            }
            catch (Exception ex)
            {
                Owner.status.Text = ex.Message;
            }
        }

        internal void OnStartObjectMoveClick(object? a, RoutedEventArgs b)
        {
            Owner.StartObjectMove();
        }

        internal async void OnMirrorClick(object? a, RoutedEventArgs b)
        {
            // The first flag selects mirror rather than scale; both handlers pass false as the
            // second flag.
            await Owner.OpenObjectTransform(true, false);
        }

        internal async void OnScaleClick(object? a, RoutedEventArgs b)
        {
            await Owner.OpenObjectTransform(false, false);
        }

        internal void OnStartObjectCopyClick(object? a, RoutedEventArgs b)
        {
            Owner.StartObjectCopy();
        }

        internal async void OnOpenMovePlanClick(object? a, RoutedEventArgs b)
        {
            await Owner.OpenMovePlan();
        }

        /// <summary>
        /// The flag chooses between plain resizing and entering exact dimensions for the opening.
        /// </summary>
        internal void OnResizeOpeningClick(object? a, RoutedEventArgs b) =>
            Owner.OpenOpeningResize(false);
        internal void OnExactDimensionsClick(object? a, RoutedEventArgs b) =>
            Owner.OpenOpeningResize(true);

        internal void OnSelectPartClick(object? a, RoutedEventArgs b)
        {
            // Replaces any multi-selection with just this part before the highlight is redrawn.
            Owner.selectedObjects = new[] { obj.Id };
            Owner.RefreshSelectionHighlight();
            Owner.status.Text = "Selected part: " + obj.DisplayLabel;
        }

        internal async void OnDeleteObjectsClick(object? a, RoutedEventArgs b)
        {
            try
            {
                if (Owner.EditingMove || Owner.HasQueuedMovePreview)
                    throw new IOException("Apply or cancel the current move before deleting.");
                if (Owner.DeleteObjectsRequested is null || !Owner.FlushWallSave()) return;
                // Builds a preview of at most five distinct labels; for example, ids for two parts
                // labelled Door and one labelled Shelf give "Door, Shelf" while the prompt still
                // says 3 parts.
                var label = string.Join(", ", Owner.editableScene.Objects
                    .Where(o => deleteIds.Contains(o.Id)).Select(o => o.DisplayLabel)
                    .Distinct().Take(5));
                // No is the default button, and any answer other than Yes, including closing the
                // box, cancels the deletion.
                if (ThemedMessageBox.Show(Owner.DialogOwner,
                    $"Delete {deleteIds.Length} selected part(s)?\n{label}\n\nThis removes them from the model in every camera. Use Undo last correction to restore after completion.",
                    "Delete objects", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes) return;
                await Owner.DeleteObjectsRequested(deleteIds);
                Owner.status.Text = "Deletion queued.";
            }
            catch (Exception ex)
            {
                Owner.status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Lets callers tell whether a scene object belongs to the pending delete set by id.
        /// </summary>
        internal bool IsDeletedObject(SceneObject o) => deleteIds.Contains(o.Id);
    }
}
