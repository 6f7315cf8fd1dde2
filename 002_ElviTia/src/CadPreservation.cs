namespace ElviTia;

public static class CadPreservation
{
    // A CAD-wide source snapshot is useful only if every pre-existing non-generator entity is
    // compared after the run. Comparison is exact: no CAD-primitive rounding or tolerance.
    public const string Capture = """
(defun aai-editable (e / d tag id) (setq d (entget e '("AAI_LAYOUT_ID")) tag (assoc -3 d) id (cdr (assoc 1000 (cdr (cadr tag))))) (and (member (cdr (assoc 0 d)) '("LWPOLYLINE" "TEXT")) (= (cdr (assoc 410 d)) "Model") (member (cdr (assoc 8 d)) '("AAI_2D_FURNITURE" "AAI_2D_LABELS" "AAI_2D_DETAILS")) (member id aai-previous) (not (member id aai-keep))))
(setq aai-protected nil aai-e (entnext))
(while aai-e (if (and (not (aai-editable aai-e)) (not (member (cdr (assoc 5 (entget aai-e))) aai-block-handles))) (setq aai-protected (cons (cons aai-e (entget aai-e '("*"))) aai-protected))) (setq aai-e (entnext aai-e)))
""";
    /// <summary>
    /// Needs aai-protected from Capture in the same session. Any change to full entity data,
    /// including extended data, quits before the OK line.
    /// </summary>
    public const string Verify = """
(setq aai-preserved T)
(foreach aai-snapshot aai-protected (if (not (equal (cdr aai-snapshot) (entget (car aai-snapshot) '("*")))) (setq aai-preserved nil)))
(if (not aai-preserved) (progn (princ "AAI_PRESERVATION_FAILED: Existing drawing entities changed. Output not published.") (quit)))
(princ (strcat "AAI_PRESERVATION_OK: " (itoa (length aai-protected)) " protected entities unchanged.\n"))
""";
}
