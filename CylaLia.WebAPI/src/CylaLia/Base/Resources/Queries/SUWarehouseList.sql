SELECT T0."WhsCode", T0."WhsName", T0."BinActivat" FROM "OWHS" T0 WHERE T0."Inactive" = 'N' AND T0."BinActivat" = 'Y' ORDER BY T0."WhsCode"
