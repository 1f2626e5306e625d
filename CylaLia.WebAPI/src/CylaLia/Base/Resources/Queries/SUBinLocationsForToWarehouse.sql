SELECT T0."AbsEntry" AS "BinAbsEntry", T0."BinCode", T0."WhsCode", T0."BarCode" FROM "OBIN" T0 WHERE T0."WhsCode" = '@ToWhsCode' AND T0."Disabled" = 'N' AND T0."SysBin" = 'N' ORDER BY T0."BinCode"
